/*
 * Stores the user's cloud consent and the Europe-only placement choice in one small JSON file.
 * Every member takes the lock and rereads through EnsureLoaded, and setters write the file before
 * changing memory, so a setter whose write fails or is refused keeps the old values and raises no
 * event. When no placement choice was saved, EuropeOnly falls back to the machine's region, while
 * EuropeOnlyChoice reports only what the user picked.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Calletec.Core.Cloud;
using Calletec.Infrastructure.Journal;
using Calletec.Infrastructure.RunPod;
using Calletec.Infrastructure.Serialization;

namespace Calletec.Infrastructure.Cloud
{
    public sealed class JsonCalletecCloudOptInStore : ICalletecCloudOptInStore, ICalletecCloudOptInAnswer,
        ICalletecCloudPlacementStore
    {
        private const string FileName = "calletec-cloud-opt-in.json";

        private readonly IAppDataPaths _paths;
        private readonly Func<string> _machineRegion;
        private readonly Lock _gate = new();

        // The file as this process last saw it. `_optedIn` and `_answered` ARE
        // this file's contents: `EnsureLoaded` reads it before the first answer
        // and again only when it's been written since.
        private FileStampCache _readFrom;
        private bool _optedIn;
        private bool _answered;
        /// <summary>
        /// Becomes true after the first successful read and stays so; it decides whether a failed
        /// read forces an answered no.
        /// </summary>
        private bool _hasLoaded;
        private bool? _europeOnly;

        // Whether the last read of the file succeeded. A write made from state a
        // failed read left behind would overwrite an answer this process could
        // not see, so writes are refused until a read comes back.
        private bool _writable;

        public JsonCalletecCloudOptInStore(IAppDataPaths paths) : this(paths, MachineRegion.Read)
        {
        }

        // `machineRegion` is `MachineRegion.Read` behind a seam, so a test says
        // what Windows says.
        public JsonCalletecCloudOptInStore(IAppDataPaths paths, Func<string> machineRegion)
        {
            ArgumentNullException.ThrowIfNull(paths);
            ArgumentNullException.ThrowIfNull(machineRegion);
            _paths = paths;
            _machineRegion = machineRegion;
        }

        public bool IsOptedIn
        {
            get
            {
                using (_gate.EnterScope())
                {
                    EnsureLoaded();
                    return _optedIn;
                }
            }
        }

        public bool HasAnswered
        {
            get
            {
                using (_gate.EnterScope())
                {
                    EnsureLoaded();
                    return _answered;
                }
            }
        }

        public bool EuropeOnly
        {
            get
            {
                using (_gate.EnterScope())
                {
                    EnsureLoaded();
                    return EuropeOnlyLocked();
                }
            }
        }

        public bool? EuropeOnlyChoice
        {
            get
            {
                using (_gate.EnterScope())
                {
                    EnsureLoaded();
                    return _europeOnly;
                }
            }
        }

        public event EventHandler? Changed;

        public event EventHandler? EuropeOnlyChanged;

        // Consent is "may we talk to RunPod at all" (this flag); placement is
        // `EuropeOnly`.
        public void SetOptedIn(bool optedIn)
        {
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // Setting the same answer again is a no-op once answered, while an unanswered
                // store always writes, so even a first no is saved as answered.
                if ((_optedIn == optedIn && _answered) ||
                    !TryWrite(optedIn, _europeOnly, answered: true))
                {
                    return;
                }

                _optedIn = optedIn;
                _answered = true;
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        // When the user hasn't chosen, the placement follows the machine's
        // region (see `EuropeOnlyLocked`); a choice always wins.
        public void SetEuropeOnly(bool europeOnly)
        {
            using (_gate.EnterScope())
            {
                EnsureLoaded();
                // Keeps _answered as it is, because choosing placement does not count as answering
                // consent. Comparing against a null choice always writes, so picking the value the
                // region already implies still turns it into a saved choice.
                if (_europeOnly == europeOnly || !TryWrite(_optedIn, europeOnly, _answered))
                {
                    return;
                }

                _europeOnly = europeOnly;
            }

            EuropeOnlyChanged?.Invoke(this, EventArgs.Empty);
        }

        private bool EuropeOnlyLocked()
            => _europeOnly ?? RunPlaceChoice.IsInEurope(_machineRegion());

        private void EnsureLoaded()
        {
            var path = FilePath();
            if (_readFrom.StillDescribes(path)) { return; }

            var read = AtomicTextFile.TryRead(path);
            if (read.Outcome == RecordReadOutcome.Failed)
            {
                _writable = false;
                // After a successful read, a later failure keeps the last values seen.
                if (!_hasLoaded)
                {
                    // Nothing has been read yet: an answered "no" until it can be.
                    _optedIn = false;
                    _answered = true;
                }
                return;
            }

            _writable = true;
            _hasLoaded = true;
            if (!_readFrom.Took(read)) { return; }

            // Defaults for any successful outcome other than readable text: not opted in,
            // unanswered, no placement choice.
            _optedIn = false;
            _answered = false;
            _europeOnly = null;
            if (read.Outcome != RecordReadOutcome.Read || read.Text is not { } text) { return; }

            try
            {
                var record = JsonSerializer.Deserialize(text, CalletecCloudJsonContext.Default.OptInRecord);
                _optedIn = record?.OptedIn ?? false;
                // A file holding JSON null counts as answered, as does any opted-in record or a
                // record with no Answered field. So {"OptedIn":false} reads as an answered no, and
                // only an explicit "Answered":false leaves the question open.
                _answered = record is null || record.OptedIn || (record.Answered ?? true);
                _europeOnly = record?.EuropeOnly;
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                // Unparsable text is treated as an answered no, so cloud use stays off.
                _optedIn = false;
                _answered = true;
                _europeOnly = null;
            }
        }

        private bool TryWrite(bool optedIn, bool? europeOnly, bool answered)
        {
            if (!_writable) { return false; }

            try
            {
                // Answered is left out when opted in, because the reader infers it from OptedIn.
                var json = JsonSerializer.Serialize(
                    new Record
                    {
                        OptedIn = optedIn,
                        Answered = optedIn ? null : answered,
                        EuropeOnly = europeOnly,
                    },
                    CalletecCloudJsonContext.Default.OptInRecord);
                var path = FilePath();
                // Replace throws on failure, which is caught below, so the caller's memory update
                // is skipped.
                AtomicTextFile.Replace(path, json);
                _readFrom.Wrote(path, json);
                return true;
            }
            catch (Exception ex) when (IsExpected(ex))
            {
                return false;
            }
        }

        private static bool IsExpected(Exception ex)
            => ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or InvalidOperationException;

        private string FilePath() => Path.Combine(_paths.Root, "settings", FileName);

        internal sealed class Record
        {
            public bool OptedIn { get; init; }
            public bool? Answered { get; init; }
            public bool? EuropeOnly { get; init; }
        }
    }
}
