using System;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// <c>SqliteRemoteHistoryJournal.TrimAsync</c> の結果サマリ。
/// </summary>
/// <param name="LinesDropped">削除した行数。</param>
/// <param name="BytesBefore">削除前のファイルサイズ (バイト)。</param>
/// <param name="BytesAfter">削除後のファイルサイズ (バイト)。VACUUM が claim できなかった / disabled の場合は <paramref name="BytesBefore"/> と等値。</param>
/// <param name="LongestHold">TrimAsync が Semaphore を握っていた最大時間 (Live writer が見た block 時間の上限)。</param>
public sealed record SqliteJournalTrim(
    int LinesDropped,
    long BytesBefore,
    long BytesAfter,
    TimeSpan LongestHold);
