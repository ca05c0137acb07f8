namespace DradeDor.Sections.Settings;

/// <summary>The models kept aside when newer ones replaced them: their size, and removing or restoring them.</summary>
public interface ISupersededModels
{
    /// <summary>The bytes kept aside, or null when there is no models folder to look in.</summary>
    long? Bytes();

    /// <summary>Deletes the kept models.</summary>
    Task<MaintenanceReport> RemoveAsync(CancellationToken cancellationToken);

    /// <summary>Puts the kept models back in place of the newer ones.</summary>
    Task<MaintenanceReport> RestoreAsync(CancellationToken cancellationToken);
}
