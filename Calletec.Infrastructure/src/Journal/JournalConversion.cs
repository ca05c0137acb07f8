/*
 * Moves the job journal from a JSON Lines file into a SQLite database, under a named cross-process
 * mutex so that only one process converts at a time. Begin raises a shared updating flag when the
 * old file or a partial database is present, then runs Ensure on a background task. Ensure counts
 * failures instead of throwing them. EnsureCore picks one of three paths from which files exist: a
 * fresh import built under a side name and moved into place, a top-up of jobs into an existing
 * database, or removal of a leftover renamed copy. The old file is renamed first and deleted only
 * after an integrity check reads the database back, and JournalStoreGate gives store writers the
 * same mutex.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Calletec;
using Calletec.Infrastructure.Storage;
using Microsoft.Data.Sqlite;

namespace Calletec.Infrastructure.Journal;

/// <summary>
/// The one place that decides whether the SQLite job journal has taken over from the JSON Lines
/// journal, and does the taking over.
/// </summary>
public static class JournalConversion
{
    /// <summary>How the old JSON Lines journal is renamed once its records are in the new one.</summary>
    public const string ConvertedSuffix = ".converted";

    /// <summary>Whether this process is carrying out the conversion.</summary>
    private static int _updating;

    /// <summary>How many conversion attempts have failed.</summary>
    private static int _faults;

    internal static readonly TimeSpan DefaultHoldTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Read with Volatile so that a thread other than the one running SetUpdating sees its latest
    /// write.
    /// </summary>
    public static bool IsUpdating => Volatile.Read(ref _updating) != 0;

    /// <summary>
    /// Counts EnsureCore runs that threw and were swallowed by Ensure; it is incremented with
    /// Interlocked because Begin runs Ensure on pool threads.
    /// </summary>
    internal static int FaultCount => Volatile.Read(ref _faults);

    /// <summary>Raised when <see cref="IsUpdating"/> changes.</summary>
    public static event Action? UpdatingChanged;

    /// <summary>When set, a fresh import waits on it before it starts. Default off; harmless when unset.</summary>
    internal static ManualResetEventSlim? Hold { get; set; }

    /// <summary>
    /// How long a fresh import waits on Hold; the wait's result is ignored, so a timeout simply
    /// lets the import go ahead.
    /// </summary>
    internal static TimeSpan HoldTimeout { get; set; } = DefaultHoldTimeout;

    /// <summary>
    /// When set, HasRoom asks this for the free bytes of a directory instead of FreeOnDisk.
    /// </summary>
    internal static Func<string, long>? FreeBytesProbe { get; set; }

    /// <summary>Observes each attempt to remove a leftover partial file, before it is made.</summary>
    internal static Action<string>? DeleteHook { get; set; }

    /// <summary>
    /// Runs once the new journal is in place but before the old file is renamed away.
    /// </summary>
    internal static Action<string>? AfterImport { get; set; }

    /// <summary>
    /// Runs the conversion in the background, raising <see cref="IsUpdating"/> while there is work
    /// to do. It goes back down whether or not the conversion took, because a journal that could
    /// not be converted is still a journal that has to open.
    /// </summary>
    public static Task Begin(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // Checked before the task starts, so IsUpdating is already up when Begin returns; when
        // neither the old file nor a partial database exists, the flag is never raised even though
        // Ensure still runs.
        bool pending = NeedsWork(paths);
        if (pending)
        {
            SetUpdating(true);
        }

        return Task.Run(() =>
        {
            try
            {
                Ensure(paths);
            }
            finally
            {
                // Lowered only if it was raised here, and in finally, so it comes down even when
                // an OutOfMemoryException escapes Ensure.
                if (pending)
                {
                    SetUpdating(false);
                }
            }
        });
    }

    private static void SetUpdating(bool updating)
    {
        Volatile.Write(ref _updating, updating ? 1 : 0);
        // Handlers run on the thread that called SetUpdating, which for the lowering is a pool
        // thread from Task.Run.
        UpdatingChanged?.Invoke();
    }

    /// <summary>
    /// True when there is an old journal to import, or a partial database left by an attempt that
    /// did not finish.
    /// </summary>
    private static bool NeedsWork(IAppDataPaths paths) =>
        File.Exists(paths.JournalPath)
        || File.Exists(paths.JournalDatabasePath + ".converting");

    /// <summary>
    /// Converts the journal if that is still to be done. An attempt that falls over is counted,
    /// and the next opening tries again from the top.
    /// </summary>
    public static void Ensure(IAppDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        try
        {
            // A mutex timeout arrives here as an IOException from Wait and is counted like any
            // other failure.
            EnsureCore(paths);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Counted rather than thrown: a journal that could not be converted still has to open.
            Interlocked.Increment(ref _faults);
        }
    }

    private static void EnsureCore(IAppDataPaths paths)
    {
        string database = paths.JournalDatabasePath;
        string legacy = paths.JournalPath;
        // The old path plus ConvertedSuffix, the name the old file takes once its records are in
        // the database.
        string kept = legacy + ConvertedSuffix;

        string? directory = Path.GetDirectoryName(database);
        if (!string.IsNullOrEmpty(directory))
        {
            // The partial file is built beside the database, so its directory must exist; a bare
            // file name yields no directory and nothing is created.
            Directory.CreateDirectory(directory);
        }

        // Held across the whole thing, so a second process opening the store does not read a
        // database this one has only half built.
        using Mutex mutex = OpenJournalMutex(database);
        // Waits up to 60 seconds; on timeout Wait throws before the try below, so ReleaseMutex is
        // never called on a mutex this thread does not own.
        Wait(mutex);
        try
        {
            bool databaseThere = File.Exists(database);
            bool legacyThere = File.Exists(legacy);

            // Three cases follow: no database but an old file (fresh import), both present
            // (top-up), or only a database with a leftover renamed copy; no database and no old
            // file means nothing is done.
            if (!databaseThere)
            {
                if (legacyThere)
                {
                    // The return value is ignored, so once HoldTimeout passes the import starts
                    // whether or not Hold was set.
                    Hold?.Wait(HoldTimeout);

                    // directory is null for a bare path, and HasRoom then answers true.
                    if (!HasRoom(directory!, legacy))
                    {
                        // Without the headroom for it the new one cannot hold everything either.
                        return;
                    }

                    // Built out of the way first: the old file does not move until there is
                    // something to move it into.
                    string partial = database + ".converting";
                    // Clears what an earlier attempt left so the build starts from nothing; files
                    // that cannot be deleted are skipped silently.
                    DeletePartial(partial);

                    // Taken before the import; Grew later compares the file against this figure to
                    // detect lines appended while the import ran.
                    long length = SqliteJobJournal.LengthOf(legacy);
                    var import = new SqliteJobJournal(partial, SqliteDurability.Normal);
                    try
                    {
                        import.ImportLines(legacy, length);

                        // The wal files go with the database.
                        import.Checkpoint();
                    }
                    finally
                    {
                        import.Dispose();
                    }

                    // Only now does the database appear under its real name, so a crash before
                    // this point leaves just a partial file, which NeedsWork notices and the next
                    // run deletes and rebuilds.
                    MoveIntoPlace(partial, database);

                    AfterImport?.Invoke(legacy);

                    // Grown since, by whatever carried on while the import ran. Those lines stay in
                    // the old file, so the next opening imports what this one missed.
                    if (Grew(legacy, length))
                    {
                        // The database stays in place and the old file keeps its name, so the next
                        // run takes the both-present path for the missing jobs.
                        return;
                    }

                    // If the rename fails, the old file stays where it is and the next run takes
                    // the both-present path.
                    MoveLegacy(legacy, kept);

                    // Proven rather than assumed before the old copy goes.
                    if (ReadsBack(database))
                    {
                        // Only when quick_check reports ok; otherwise the renamed copy stays, and
                        // a later run with no old file present repeats the check and the deletion.
                        TryDelete(kept);
                    }

                    return;
                }
            }
            else if (legacyThere)
            {
                // The old file was grown past an earlier import, or was never renamed away: take
                // across the jobs the database does not hold yet.
                if (!HasRoom(directory!, legacy))
                {
                    return;
                }

                long length = SqliteJobJournal.LengthOf(legacy);
                // Unlike the fresh path, this writes into the live database in place rather than
                // into a side copy.
                using (var missed = new SqliteJobJournal(database, SqliteDurability.Normal))
                {
                    missed.ImportJobsNotHeld(legacy, length);
                    missed.Checkpoint();
                }

                AfterImport?.Invoke(legacy);

                if (Grew(legacy, length))
                {
                    return;
                }

                // File.Move does not overwrite, so an existing renamed copy would make the rename
                // throw; the old file then stays under its own name and is removed just below.
                if (!File.Exists(kept))
                {
                    MoveLegacy(legacy, kept);
                }

                if (ReadsBack(database))
                {
                    TryDelete(kept);
                    // Removes the old file when it was not renamed because a kept copy already
                    // existed; after a rename this finds nothing.
                    TryDelete(legacy);
                }
            }
            else if (File.Exists(kept) && ReadsBack(database))
            {
                // Every line the old format had is in it, so the leftover is only a removal that
                // failed earlier.
                TryDelete(kept);
            }
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Any difference counts, a shrink as well as growth, measured the same way as the original
    /// figure.
    /// </summary>
    private static bool Grew(string legacy, long length) => SqliteJobJournal.LengthOf(legacy) != length;

    /// <summary>
    /// Whether the disk holding <paramref name="directory"/> has room for twice the size of the
    /// old journal.
    /// </summary>
    private static bool HasRoom(string directory, string legacy)
    {
        // With no directory the check is skipped and the conversion goes ahead.
        if (string.IsNullOrEmpty(directory))
        {
            return true;
        }

        long size;
        try
        {
            size = new FileInfo(legacy).Length;
        }
        catch (IOException)
        {
            // A file that cannot be sized is treated as no room, so the conversion is left for a
            // later run.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }

        // For example, a 300 MB old journal needs 600 MB free.
        long needed = size * 2;
        // FreeOnDisk returns long.MaxValue when it cannot find the drive, which always passes this
        // test.
        return (FreeBytesProbe ?? FreeOnDisk)(directory) >= needed;
    }

    internal static long FreeOnDisk(string directory)
    {
        // The path is made absolute first so that a root can be found; a path with no root counts
        // as unlimited space.
        string? root = Path.GetPathRoot(Path.GetFullPath(directory));
        if (string.IsNullOrEmpty(root))
        {
            return long.MaxValue;
        }

        try
        {
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (ArgumentException)
        {
            // DriveInfo rejecting the root also counts as unlimited space.
            return long.MaxValue;
        }
    }

    /// <summary>Read through a connection of its own, which is what the next opener gets.</summary>
    private static bool ReadsBack(string database)
    {
        try
        {
            // Pooling is off, so disposing really closes the connection and leaves no open handle
            // to meet the delete or open that follows.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = database,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // quick_check(1) returns the single row ok for a sound database and otherwise at most
            // one error message, which fails the comparison.
            command.CommandText = "PRAGMA quick_check(1)";
            return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.Ordinal);
        }
        // A lock another process has not let go yet is not evidence the copy is bad.
        catch (SqliteException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Moves the finished database and its side files into place.</summary>
    private static void MoveIntoPlace(string partial, string database)
    {
        // Without overwrite, so an existing database at the real path makes this throw; the fresh
        // path only reaches here when none existed under the mutex.
        File.Move(partial, database);
        // The side files follow with overwrite, replacing any left under the real name.
        MoveIfThere(partial + "-wal", database + "-wal");
        MoveIfThere(partial + "-shm", database + "-shm");
        MoveIfThere(partial + ".generation", database + ".generation");
    }

    private static void MoveIfThere(string from, string to)
    {
        if (File.Exists(from))
        {
            File.Move(from, to, overwrite: true);
        }
    }

    /// <summary>Removes what an earlier attempt left of a partial database.</summary>
    private static void DeletePartial(string partial)
    {
        // The main file and its -wal, -shm and .generation companions, the same set that
        // MoveIntoPlace carries across.
        foreach (string path in new[]
        {
            partial,
            partial + "-wal",
            partial + "-shm",
            partial + ".generation",
        })
        {
            try
            {
                // The hook runs inside the try, so an IOException or UnauthorizedAccessException
                // it throws is swallowed like a failed delete.
                DeleteHook?.Invoke(path);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            // Somebody still has the file open.
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Missing files, files in use and forbidden files are all ignored; the caller carries on
    /// either way.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static void MoveLegacy(string legacy, string kept)
    {
        try
        {
            // Without overwrite, so an existing renamed copy also makes this throw IOException and
            // leaves the old file under its own name.
            File.Move(legacy, kept);
        }
        catch (IOException)
        {
            // Still appended to here, or will be again shortly; the next opening notices that instead.
        }
    }

    /// <summary>
    /// A named mutex per database path, so another process running against the same data
    /// directory is serialised against this one too.
    /// </summary>
    private static Mutex OpenJournalMutex(string databasePath) =>
        CrossProcessJsonLines.OpenMutex(databasePath + "#sqlite-journal");

    private static void Wait(Mutex mutex)
    {
        try
        {
            // A timeout becomes an IOException, which Ensure counts rather than throws.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(60)))
            {
                throw new IOException(
                    "The job journal conversion did not get the journal to itself within a minute.");
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous attempt died holding it; the mutex is ours now, and the conversion
            // starts again from whatever files are there.
        }
    }

    /// <summary>The same gate the conversion holds, for writers of the store.</summary>
    internal static class JournalStoreGate
    {
        /// <summary>
        /// The default wait for a writer; if the conversion holds the mutex longer than this,
        /// TryEnter returns false instead of blocking.
        /// </summary>
        public static readonly TimeSpan AppendWait = TimeSpan.FromMilliseconds(440);

        public static bool TryEnter(string databasePath, [NotNullWhen(true)] out IDisposable? hold) =>
            TryEnter(databasePath, AppendWait, out hold);

        public static bool TryEnter(string databasePath, TimeSpan wait, [NotNullWhen(true)] out IDisposable? hold)
        {
            Mutex mutex;
            try
            {
                // Each call gets its own Mutex object, which is disposed on every path that does
                // not hand it to Release.
                mutex = OpenJournalMutex(databasePath);
            }
            catch (IOException)
            {
                // Failing to open the named mutex is reported as not entered rather than thrown.
                hold = null;
                return false;
            }

            bool owned = false;
            try
            {
                try
                {
                    owned = mutex.WaitOne(wait);
                }
                catch (AbandonedMutexException)
                {
                    // Once WaitOne throws AbandonedMutexException, this thread owns the mutex, so
                    // it counts as entered.
                    owned = true;
                }

                if (!owned)
                {
                    // Not owned, so the mutex is only disposed, never released.
                    mutex.Dispose();
                    hold = null;
                    return false;
                }

                // Release must be disposed exactly once and on this thread, because
                // Mutex.ReleaseMutex throws when called by a thread that does not own the mutex.
                hold = new Release(mutex);
                return true;
            }
            catch
            {
                // Any other exception thrown after ownership gives the mutex back before disposing
                // it and rethrowing.
                if (owned)
                {
                    mutex.ReleaseMutex();
                }

                mutex.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Holds the mutex until Dispose, which releases it before disposing the handle.
        /// </summary>
        private sealed class Release : IDisposable
        {
            private readonly Mutex _mutex;

            public Release(Mutex mutex)
            {
                _mutex = mutex;
            }

            public void Dispose()
            {
                _mutex.ReleaseMutex();
                _mutex.Dispose();
            }
        }
    }
}
