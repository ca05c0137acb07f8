/*
 * Three-way result of reading a stored record, keeping nothing stored apart from stored but
 * unreadable.
 */
namespace Calletec.Infrastructure.Journal;

public enum RecordReadOutcome
{
    /// <summary>Nothing stored under the key — a first run, never a reason to refuse.</summary>
    Absent,
    Read,
    /// <summary>Protected and unreadable, or stored in a form no version understands.</summary>
    Failed
}
