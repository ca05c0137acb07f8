/*
 * Resolved locations of the app's data folder and its two journal stores.
 */
namespace Calletec.Infrastructure.Journal;

public interface IAppDataPaths
{
    string Root { get; }

    string JournalPath { get; }

    string JournalDatabasePath { get; }
}
