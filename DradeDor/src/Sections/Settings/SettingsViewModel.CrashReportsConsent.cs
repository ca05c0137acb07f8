/*
 * The one path the crash-report consent is recorded by, from the Welcome step and from Settings:
 * the store keeps the choice and the crash gate applies it. A withdrawal reaches the gate before
 * the store is written; a consent only once it has been stored. (The rest of SettingsViewModel
 * stands in SettingsViewModel*.cs.)
 */
using Calletec.Telemetry;

namespace DradeDor.Sections.Settings;

public sealed partial class SettingsViewModel
{
    /// <summary>Stores the consent and applies it to the crash gate. A withdrawal takes effect before the store is written;
    /// a consent only once it has been stored.</summary>
    internal static bool RecordCrashReportsConsent(ISettingsStore? store, bool value)
    {
        if (!value)
        {
            // A withdrawal reaches the crash gate before the store is touched, so reports stop
            // even if saving then fails.
            SentryCrashGate.SetRecordedConsent(false);
            SentryCrashGate.Apply(false, SentryCrashGate.ReadDsn(), null);
        }

        // With no store there is nothing to save, and the change counts as saved.
        if (store is not null)
        {
            try
            {
                store.CrashReportsConsent = value;
            }
            catch (Exception)
            {
                // Any exception from the store counts as not saved; a withdrawal already applied
                // stays in effect.
                return false;
            }
        }

        SentryCrashGate.SetRecordedConsent(value);
        if (value)
        {
            // A consent is applied only after it has been stored.
            SentryCrashGate.Apply(true, SentryCrashGate.ReadDsn(), null);
        }
        return true;
    }
}
