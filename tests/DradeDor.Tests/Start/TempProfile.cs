using Calletec.Infrastructure.Journal;

namespace DradeDor.Tests.Start;

/// <summary>An empty data root in a temporary folder, removed on dispose.</summary>
internal sealed class TempProfile : IAppDataPaths, IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("dradedor-start-").FullName;

    public string JournalPath => Path.Combine(Root, "journal");

    public string JournalDatabasePath => Path.Combine(Root, "journal.db");

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
