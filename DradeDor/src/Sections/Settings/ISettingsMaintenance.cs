/*
 * Declares the settings screen's maintenance acts on the installed tools and the models: checking,
 * repairing and fetching, each answering with a MaintenanceReport of plain and technical lines.
 * The acts that do work take three optional progress sinks and a cancellation token, and the
 * paired overloads add a keepOlder flag.
 */
namespace DradeDor.Sections.Settings;

/// <summary>Checks, repairs and fetches the tools and models the app runs on (SettingsMaintenance).</summary>
public interface ISettingsMaintenance
{
    Task<MaintenanceReport> VerifyRuntimeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// In SettingsMaintenance's fetch, liveOutput receives short sentences for the person,
    /// technicalOutput the record lines, and detail the per-model progress steps; any of them may
    /// be null.
    /// </summary>
    Task<MaintenanceReport> RepairRuntimeAsync(
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken = default);

    Task<MaintenanceReport> RepairNamedGapAsync(NamedToolsGap gap, IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken = default);

    Task<MaintenanceReport> RepairNamedGapAsync(NamedToolsGap gap, IProgress<string>? liveOutput,
        IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail, bool keepOlder,
        CancellationToken cancellationToken = default);

    Task<MaintenanceReport> VerifyModelsAsync(CancellationToken cancellationToken = default);

    Task<MaintenanceReport> FetchModelsAsync(
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        CancellationToken cancellationToken = default);

    Task<MaintenanceReport> FetchModelsAsync(
        IProgress<string>? liveOutput, IProgress<string>? technicalOutput, IProgress<MaintenanceLiveProgress>? detail,
        bool keepOlder, CancellationToken cancellationToken = default);

    Task<MaintenanceReport> FetchOptionalModelsAsync(CancellationToken cancellationToken = default);
}
