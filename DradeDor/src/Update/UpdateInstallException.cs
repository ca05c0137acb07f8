namespace DradeDor.Update;

/// <summary>The update was fetched but did not install; Calletec stays as it was.</summary>
public sealed class UpdateInstallException(string message, Exception? inner = null) : Exception(message, inner);
