namespace Calletec.Infrastructure.Journal;

/// <summary>
/// <c>SqliteRemoteHistoryJournal.ImportFromLegacyJsonAsync</c> の結果サマリ。
/// </summary>
/// <param name="LinesRead">legacy ファイルから読んだ行数 (空行・不正行を含む)。</param>
/// <param name="Imported">実際に INSERT した行数。</param>
/// <param name="Skipped">空行 / 不正行で SKIP した行数。</param>
public sealed record SqliteJournalImport(
    int LinesRead,
    int Imported,
    int Skipped);
