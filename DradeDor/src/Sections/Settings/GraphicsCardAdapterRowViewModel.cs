namespace DradeDor.Sections.Settings;

/// <summary>
/// One adapter the machine has, as the inventory reads it.
/// </summary>
public sealed record GraphicsCardAdapterRowViewModel(string Name, string Memory);
