/*
 * The members of the Settings page the other parts call but none defines: the maintenance hold.
 */
namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel
{
    /// <summary>
    /// The maintenance hold taken by TryEnterMaintenance: disposing it ends the tracked work item,
    /// if one was taken, and releases the hold once.
    /// </summary>
    private sealed class MaintenanceHold(SettingsViewModel owner, IDisposable? work) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            work?.Dispose();
            owner.ReleaseMaintenance();
        }
    }
}
