/*
 * JSON-lines files shared by several processes of the application (the app and its worker). An
 * append writes one whole line under a named mutex for the file, so lines from two processes never
 * interleave. Readers open the file shared and read what is there. A rewrite (a trim, say) holds
 * the same mutex while it writes the new content beside the file and swaps it in, so no append can
 * land in between and be lost.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Calletec.Infrastructure.Storage;

public static class CrossProcessJsonLines
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>How long an append or a rewrite waits for another process's turn.</summary>
    private static readonly TimeSpan TurnTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A named mutex for <paramref name="key"/> (a path, usually), the same in every process of
    /// this user: the name is a digest of the full path, compared the way the file system does.
    /// </summary>
    public static Mutex OpenMutex(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var full = Path.GetFullPath(key);
        if (OperatingSystem.IsWindows())
        {
            full = full.ToUpperInvariant();
        }

        var digest = Convert.ToHexStringLower(SHA256.HashData(Utf8.GetBytes(full)), 0, 16);
        return new Mutex(initiallyOwned: false, "calletec-jsonl-" + digest);
    }

    /// <summary>Appends <paramref name="line"/> and a newline; false when the file could not be written.</summary>
    public static bool TryAppendLine(string path, string line)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(line);
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using var mutex = OpenMutex(path);
            if (!Take(mutex))
            {
                return false;
            }

            try
            {
                var bytes = Utf8.GetBytes(line + "\n");
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(bytes);
                stream.Flush(flushToDisk: false);
                return true;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>Every line of the file, the last one even without its newline; nothing for a missing or unreadable file.</summary>
    public static IEnumerable<string> EnumerateLines(string path)
    {
        IEnumerator<string> lines;
        try
        {
            lines = EnumerateLinesOrThrow(path, long.MaxValue).GetEnumerator();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        using (lines)
        {
            while (true)
            {
                try
                {
                    if (!lines.MoveNext())
                    {
                        yield break;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    yield break;
                }

                yield return lines.Current;
            }
        }
    }

    /// <summary>
    /// The lines in the first <paramref name="length"/> bytes of the file. A missing file has
    /// none; any other failure to read throws.
    /// </summary>
    public static IEnumerable<string> EnumerateLinesOrThrow(string path, long length)
    {
        if (!File.Exists(path))
        {
            yield break;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var bounded = new BoundedStream(stream, length);
        using var reader = new StreamReader(bounded, Utf8, detectEncodingFromByteOrderMarks: true);
        while (reader.ReadLine() is { } line)
        {
            if (line.Length > 0)
            {
                yield return line;
            }
        }
    }

    /// <summary>Only lines that end in a newline: a line another process is still writing is left out.</summary>
    public static IEnumerable<string> EnumerateCompleteLines(string path)
    {
        long complete;
        try
        {
            if (!File.Exists(path))
            {
                yield break;
            }

            complete = LengthThroughLastNewline(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var line in EnumerateLines(path, complete))
        {
            yield return line;
        }
    }

    private static IEnumerable<string> EnumerateLines(string path, long length)
    {
        IEnumerator<string> lines = EnumerateLinesOrThrow(path, length).GetEnumerator();
        using (lines)
        {
            while (true)
            {
                try
                {
                    if (!lines.MoveNext())
                    {
                        yield break;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    yield break;
                }

                yield return lines.Current;
            }
        }
    }

    /// <summary>
    /// Rewrites the file through <paramref name="rewriter"/>, which is given the file's current
    /// length and writes the new content. Appends from this process (<paramref name="localGate"/>)
    /// and from others (the file's mutex) wait until the new file is in place.
    /// </summary>
    public static JsonLinesRewrite TryRewriteKeepingAppends(
        string path,
        JsonLinesPrefixRewriter rewriter,
        object localGate,
        Action? beforeSwap = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(rewriter);
        ArgumentNullException.ThrowIfNull(localGate);

        long before = 0;
        var held = Stopwatch.StartNew();
        lock (localGate)
        {
            Mutex mutex;
            try
            {
                mutex = OpenMutex(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return JsonLinesRewrite.Untouched(JsonLinesRewriteOutcome.Busy, 0);
            }

            using (mutex)
            {
                if (!Take(mutex))
                {
                    return JsonLinesRewrite.Untouched(JsonLinesRewriteOutcome.Busy, 0);
                }

                held.Restart();
                var temporary = path + "." + Guid.NewGuid().ToString("N") + ".rewrite";
                try
                {
                    if (!File.Exists(path))
                    {
                        return JsonLinesRewrite.Untouched(JsonLinesRewriteOutcome.Unchanged, 0);
                    }

                    before = new FileInfo(path).Length;
                    bool wrote;
                    using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        wrote = rewriter(path, before, destination);
                        destination.Flush(flushToDisk: true);
                    }

                    if (!wrote)
                    {
                        File.Delete(temporary);
                        return JsonLinesRewrite.Untouched(JsonLinesRewriteOutcome.Unchanged, before);
                    }

                    beforeSwap?.Invoke();
                    File.Move(temporary, path, overwrite: true);
                    return new JsonLinesRewrite(JsonLinesRewriteOutcome.Rewritten, before, new FileInfo(path).Length, held.Elapsed);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    Discard(temporary);
                    return new JsonLinesRewrite(JsonLinesRewriteOutcome.Failed, before, before, held.Elapsed);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    private static void Discard(string temporary)
    {
        try
        {
            File.Delete(temporary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool Take(Mutex mutex)
    {
        try
        {
            return mutex.WaitOne(TurnTimeout);
        }
        catch (AbandonedMutexException)
        {
            // The other process died holding it; the file is still whole line by line.
            return true;
        }
    }

    private static long LengthThroughLastNewline(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var position = stream.Length;
        var buffer = new byte[4096];
        while (position > 0)
        {
            var take = (int)Math.Min(buffer.Length, position);
            position -= take;
            stream.Position = position;
            stream.ReadExactly(buffer, 0, take);
            var at = Array.LastIndexOf(buffer, (byte)'\n', take - 1);
            if (at >= 0)
            {
                return position + at + 1;
            }
        }

        return 0;
    }

    /// <summary>Reads at most a given number of bytes from an inner stream.</summary>
    private sealed class BoundedStream(Stream inner, long limit) : Stream
    {
        private long _left = limit;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_left <= 0)
            {
                return 0;
            }

            var read = inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read;
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
