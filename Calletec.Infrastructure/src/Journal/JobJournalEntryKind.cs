/*
 * Serialised by member name through JsonStringEnumConverter, so renaming a member changes the
 * journal JSON, while reordering members leaves the written names as they were.
 */
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Why a job appears on a consumer's
/// timeline/history surface: <c>Submitted</c> is written on
/// first appearance (<see cref="Jobs.JobState.Queued"/>), <c>StateChanged</c> on every
/// later state transition recorded the same way,
/// <c>Progress</c> on a long-running job reporting partial progress while still
/// running, and <c>Note</c> on everything else worth a timestamped line.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum JobJournalEntryKind
{
    Submitted,
    StateChanged,
    Progress,
    Note
}
