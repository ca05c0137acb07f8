namespace Calletec.Infrastructure.Hostinger;

/// <summary>A Hostinger call that was refused or could not be made.</summary>
public sealed class HostingerException : Exception
{
    public HostingerException(string message, bool isBalanceUnavailable = false, Exception? innerException = null)
        : base(message, innerException)
    {
        IsBalanceUnavailable = isBalanceUnavailable;
    }

    /// <summary>True when the account's balance could not be read, so no spend can be checked.</summary>
    public bool IsBalanceUnavailable { get; }
}
