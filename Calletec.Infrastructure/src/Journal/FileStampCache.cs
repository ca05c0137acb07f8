/*
 * Remembers a file's last seen stamp, whether that stamp had settled, and its text, so callers can
 * skip rereading while StillDescribes holds and can learn from Took whether a fresh read changed
 * anything.
 */
using System;

namespace Calletec.Infrastructure.Journal;

public struct FileStampCache
{
    private FileStamp _stamp;
    private bool _settled;
    private bool _holds;
    private string? _text;

    public readonly bool Holds => _holds;

    public readonly bool StillDescribes(string path)
        => _holds && _settled && FileStamp.Of(path) == _stamp;

    public bool Took(RecordRead read)
    {
        var text = read.Outcome == RecordReadOutcome.Read ? read.Text : null;
        // The first read counts as a change, since _holds starts false, and so does any failed
        // read.
        var unchanged = _holds && read.Outcome != RecordReadOutcome.Failed
            && string.Equals(text, _text, StringComparison.Ordinal);

        _holds = read.Outcome != RecordReadOutcome.Failed;
        _stamp = read.Stamp;
        _settled = read.Settled;
        _text = text;
        return !unchanged;
    }

    public void Wrote(string path, string text)
    {
        _holds = true;
        _stamp = FileStamp.Of(path);
        _settled = _stamp == default;
        _text = text;
    }
}
