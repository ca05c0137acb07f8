namespace DradeDor.Sections.Settings;

/// <summary>Asks the person before the folder for work moves; without one, Settings asks through its notice box.</summary>
public interface IDataRootMoveConfirmation
{
    /// <summary>True to move the work from <paramref name="from"/> to <paramref name="to"/>.</summary>
    Task<bool> ConfirmAsync(string from, string to, CancellationToken cancellationToken);
}
