/*
 * Decides which backend-made photograph copies under the projects folder may be deleted, and
 * deletes them. A private Scan lists the intake, cropped, converted and repaired folders and links
 * each copy to the photograph it was made from. InUse gathers what other projects, drafts and the
 * open wizard name, and CopiesOf widens any set of names to every copy derived from them.
 * OnlyUsedBy, NoLongerUsed, UsedByNoOther and SweepOnce turn that into a choice, and Register runs
 * the deletions one after another per projects folder. Static hold tables under HoldsGate, with
 * ask stamps taken by Asking and released by Asked, keep copies written after a scan from being
 * deleted with it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DradeDor.Sections.Settings;
using DradeDor.Serialization;
using DradeDor.Wizard.FolderBrowsing;
using Calletec.Infrastructure.Journal;

namespace DradeDor.Wizard;

/// <summary>
/// Tidying up after a photograph will never be opened again.
/// The backend prepares a photograph's copy differently for every project type:
/// a Lora job works from a converted copy in <c>converted/</c>, a Likeness one from a cropped
/// copy in <c>cropped/</c>, and both keep the photographs' panels in <c>repaired/</c>.
/// Those copies live in the one projects folder every project shares, named only by who made
/// them (<c>intake/&lt;name&gt;</c>, <c>intake/&lt;name&gt;.__&lt;hash of settings&gt;</c>
/// or <c>repaired/&lt;set&gt;/&lt;name&gt;</c>), so settings keep <strong>one series of copies
/// per kind regardless of type</strong> —
/// never under the job's own folder — so deleting a project folder or replacing a project on
/// disk leaves them behind with nothing pointing at them. The wizard remembers what its last
/// run prepared, per project, in <see cref="ManifestFileName"/>. When a project is renamed
/// into, replaced by, or closed, the copies it used are deleted unless some other project still
/// opens the same photograph. Only copies the backend made are ever deleted, and only after a
/// person has made that choice.
/// </summary>
public static class PhotographCopies
{
    /// <summary>
    /// What a project used: copy path to original device path, written where the copies
    /// were named. A record, not the copies themselves, so it survives a run that prepared
    /// nothing and names copies the folder no longer has.
    /// </summary>
    public const string ManifestFileName = "photograph-copies.json";

    /// <summary>
    /// Where each copy came from, by device path:
    /// records under the folder the person picked, written
    /// as the copy is named and read when the copy is repaired, named by the repair or
    /// restored by a backup. The person's own files: recorded there so every copy of them,
    /// including a named one they restored from another computer, can be traced to a source
    /// still at its place.
    /// </summary>
    internal const string SourcesFolder = ".sources";

    /// <summary>
    /// The wizard's draft files in the projects folder.
    /// </summary>
    private const string DraftFilePattern = "wizard-draft*.json";

    // keys of a .sources record (the tooling uses the same)
    private const string SourceKey = "source";
    /// <summary>
    /// Length in bytes of the source file when the record was written. CopiedFromAFile compares it
    /// with the copy's current length, and SourcesStillThere compares it with the source's current
    /// length.
    /// </summary>
    private const string LengthKey = "length";
    /// <summary>
    /// The source's last-write ticks, stored as a number next to its path and length.
    /// </summary>
    private const string WrittenKey = "written";

    /// <summary>The stamp of a copy that arrived for a record and has not been seen yet.</summary>
    private const long NotSeen = long.MaxValue;

    /// <summary>The sweep's marker file name: its presence says the leftover copies were swept.</summary>
    internal const string SweepMarkerFileName = "leftover-copies-swept";

    /// <summary>
    /// How long a scan waits for the wizard's draft to finish being written and to stop naming
    /// the copies it is about to offer.
    /// </summary>
    internal static TimeSpan SnapshotBudget { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How long the sweep waits for the drives holding copies' source files to answer.
    /// </summary>
    internal static TimeSpan SourceLookBudget { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Serialises deleting copies and their source records against copies that arrive while
    /// a converting service writes them.
    /// </summary>
    internal static object ArrivalGate { get; } = new();

    // One folder's retirement at a time, one retirement at a time per projects folder
    // (the values are the settled task), and the holds that keep copies of an open project
    // safe: who is writing them right now, and what arrived since the retirement that did
    // not ask. OwnedPath.Full's keys because they live until an install or a folder move
    // stops the app.
    private static readonly Dictionary<string, Task> Releases = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards Landing, Arrived, Unseen, Found, LeftByItsMaker, Pending and _observations. Every
    /// read or write of those tables in this class happens inside a lock on this object.
    /// </summary>
    private static readonly object HoldsGate = new();
    /// <summary>
    /// Copy key to the number of writers now holding it. HoldLocked adds one, LetGo takes one away,
    /// and the entry is removed at zero. Held treats any key present here as held, whatever its
    /// count.
    /// </summary>
    private static readonly Dictionary<string, int> Landing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copy key to the stamp at which a record naming it was observed. NotSeen means it arrived but
    /// nothing has observed it yet. A stamp greater than an ask's own stamp makes Held keep the
    /// copy for that ask.
    /// </summary>
    private static readonly Dictionary<string, long> Arrived = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copy key to how many record arrivals still wait for HandedOver. Only the hand-over that
    /// takes the count to zero stamps the copy in Arrived.
    /// </summary>
    private static readonly Dictionary<string, int> Unseen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copy key to how many repair members left the copy in place (LandedLocked with made false).
    /// Any positive count makes HeldByAnother true.
    /// </summary>
    private static readonly Dictionary<string, int> Found = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the person repaired away (<see cref="LandedLocked"/>) and their makers are still
    /// to take away: the home both lists end up in, and what every lister skipped while it
    /// stayed, so the next sweep that finds nothing of it deletes it
    /// (whose copy this is is not read off
    /// the name alone).
    /// </summary>
    private static readonly HashSet<string> LeftByItsMaker = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stamps of asks that have not finished, added by Asking and removed by Asked. This is a list,
    /// not a set, because two asks taken between observations share a stamp, and Remove drops only
    /// one occurrence.
    /// </summary>
    private static readonly List<long> Pending = new();
    /// <summary>
    /// Observation counter. HandedOver and SeenInADraft advance it by one per batch, and Asking
    /// reads it without advancing, so an ask taken before an observation has a smaller stamp than
    /// that observation.
    /// </summary>
    private static long _observations;

    /// <summary>
    /// The backend's folders under the projects folder, whose files are its copies.
    /// </summary>
    public static IReadOnlyList<string> Folders { get; } = ["intake", "repaired", "cropped", "converted"];

    /// <summary>
    /// True for a path that is a photograph copy the backend made (any project type's
    /// folder) rather than one to leave alone (repaired photographs are
    /// its own migration, untouched copies stay as made).
    /// </summary>
    public static bool IsSharedCopy(string projectsRoot, string path)
    {
        // A blank root is a caller error and throws. A blank path is simply not a copy.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        try
        {
            // Example: with root C:\P, C:\P\repaired\g1\a.png is inside the repaired folder and
            // counts, while C:\P\jobs\a.png matches none of the four folders and does not.
            return Folders.Any(folder => OwnedPath.IsInside(path, Path.Combine(projectsRoot, folder)));
        }
        catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path counts as not a copy, so callers that filter candidates through
            // here never throw on one.
            return false;
        }
    }

    /// <summary>Every copy the project named, per its record.</summary>
    public static IReadOnlyList<string> NamedBy(IWizardProjectDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Delegates to the record overload, which also marks the named copies as seen.
        return NamedBy(draft.Images);
    }

    /// <summary>
    /// Every copy these photographs were named (or were going to be named) with, in the names
    /// the last run gave them.
    /// </summary>
    public static IReadOnlyList<string> NamedBy(IEnumerable<DraftImage> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        // The paths are gathered first and returned as they are; the call below only updates the
        // shared arrival tables.
        var named = PathsOf(records);
        // A draft now names these copies, so any that arrived unobserved get a stamp from this
        // moment. Later asks then no longer hold them back.
        SeenInADraft(named);
        return named;
    }

    /// <summary>
    /// The paths a photograph's records name: each record's analysed photograph and, when it
    /// has one, its prepared copy.
    /// </summary>
    public static IReadOnlyList<string> PathsOf(IEnumerable<DraftImage> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var paths = new List<string>();
        foreach (var record in records)
        {
            // The analysed path is added even when it is blank or relative; callers such as
            // CopiesOf and Know drop anything not fully qualified.
            paths.Add(record.Analysis.Path);
            var prepared = record.PreparedPath;
            if (prepared is { Length: > 0 })
            {
                paths.Add(prepared);
            }
        }
        return paths;
    }

    /// <summary>Holds a copy while a record that names it is being written.</summary>
    internal static void HoldLocked(string copy)
    {
        // Keys are normalised through OwnedPath.Full so that HoldLocked, LetGo and Held agree on
        // one key for each spelling of a path.
        var key = OwnedPath.Full(copy);
        lock (HoldsGate)
        {
            // Counted rather than flagged: two overlapping writers of one copy each need their own
            // LetGo before the copy stops being held.
            Landing[key] = Landing.TryGetValue(key, out var count) ? count + 1 : 1;
        }
    }

    internal static void LetGo(string copy, bool inARecord)
    {
        // Same normalisation as HoldLocked, so the release finds the entry the hold made.
        var key = OwnedPath.Full(copy);
        lock (HoldsGate)
        {
            // A LetGo with no matching hold leaves Landing alone but can still record an arrival
            // below.
            if (Landing.TryGetValue(key, out var count))
            {
                if (count <= 1)
                {
                    // Removing the key at zero matters: Held counts any key present in Landing as
                    // held, even one with a zero count.
                    Landing.Remove(key);
                }
                else
                {
                    Landing[key] = count - 1;
                }
            }
            if (inARecord)
            {
                // never seen as of now; NotSeen is excluded from the floor however pending
                // scans read, so a scan asked later still keeps it (a sentinel, not a stamp)
                Arrived[key] = NotSeen;
                // One Unseen count per arrival, so HandedOver must see the copy once for each
                // record that landed before the copy is stamped.
                Unseen[key] = Unseen.GetValueOrDefault(key) + 1;
            }
        }
    }

    /// <summary>Another open record or another writer still wants the copy the record just named.</summary>
    private static bool HeldByAnother(string key) =>
        Landing.GetValueOrDefault(key) > 1
        || Arrived.ContainsKey(key)
        // a found member leaves the folder too: the repair's write can keep a new member's
        // name, and the member takes the copy with it only when it leaves
        || Found.GetValueOrDefault(key) > 0;

    /// <summary>
    /// Whether a copy its maker left (<see cref="LeftByItsMaker"/>) has no record held or
    /// being written (<see cref="HoldLocked"/>), seen once more (<see cref="HandedOver"/>) or
    /// repaired again (<see cref="LandedLocked"/>): then it is nobody's derivative any more,
    /// and goes.
    /// </summary>
    internal static bool DiscardedLocked(string copy, bool made)
    {
        // Takes no hold itself: it only reads and adjusts the tables under HoldsGate.
        var key = OwnedPath.Full(copy);
        lock (HoldsGate)
        {
            // A copy the caller did not make counts as one member leaving: one Found count is
            // dropped, or the entry is removed at one or below.
            if (!made)
            {
                // the repaired closes first: the change that removed the member is what
                // said so
                if (Found.GetValueOrDefault(key) > 1)
                {
                    Found[key]--;
                }
                else
                {
                    Found.Remove(key);
                }
            }
            // A copy the caller did not make is discarded only if an earlier call already parked
            // it in LeftByItsMaker.
            if (!made && !LeftByItsMaker.Contains(key))
            {
                return false;
            }
            // Still held when Landing counts more than one writer, when Arrived has any entry for
            // it, or when Found is still positive. The copy is then parked in LeftByItsMaker so a
            // later call can discard it.
            if (HeldByAnother(key))
            {
                LeftByItsMaker.Add(key);
                return false;
            }
            // On discard both lists are cleared, so a later LandedLocked or DiscardedLocked for
            // the same name starts from nothing. Example: made true, one Landing hold, no Arrived
            // entry, no Found count gives true.
            LeftByItsMaker.Remove(key);
            Found.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// The repair's settling in that set's holdings: it made the copy afresh, so what the set
    /// held under that name is not this photograph's any longer; left it in place, the change
    /// gained one more member holding the copy:
    /// the sets settle together, alike on every closing form.
    /// </summary>
    internal static void LandedLocked(string copy, bool made)
    {
        // Same key form as the other hold methods, so Found and LeftByItsMaker entries line up
        // with theirs.
        var key = OwnedPath.Full(copy);
        lock (HoldsGate)
        {
            if (made)
            {
                // A copy made afresh drops every earlier member count and any parked discard,
                // since those referred to the old file under this name.
                Found.Remove(key);
                LeftByItsMaker.Remove(key);
            }
            else
            {
                // A copy left in place gains one member. DiscardedLocked with made false takes the
                // count back down.
                Found[key] = Found.GetValueOrDefault(key) + 1;
            }
        }
    }

    /// <summary>
    /// The scan's hand-over at Checking's start, holding-aware: window 1's
    /// last change promised copies that the converting services have not written yet, and
    /// the holding ends here rather than at window close. Each handed-over copy is the record
    /// the window opened with: saving the window before Continue does not
    /// mint a copy under a new settings hash, because that hash is not computed until
    /// Continue is pressed.
    /// </summary>
    public static void HandedOver(IEnumerable<DraftImage> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        lock (HoldsGate)
        {
            // When nothing waits for a hand-over, the method returns without advancing the
            // counter, so the stamps of pending asks keep their relation to existing arrivals.
            if (Unseen.Count == 0)
            {
                return;
            }
            // One stamp serves the whole batch. Example: the counter is 4 and an ask took stamp 4;
            // the hand-over stamps copies 5. For that ask 5 > 4, so they stay held; an ask taken
            // afterwards gets 5 and does not hold them.
            var askedAt = ++_observations;
            foreach (var record in records)
            {
                // Only the analysed path is matched here; a record's prepared path is not handed
                // over by this call.
                var copy = record.Analysis.Path;
                // Blank or relative paths cannot be keys, since OwnedPath.Full would resolve them
                // against the working directory.
                if (!string.IsNullOrWhiteSpace(copy) && Path.IsPathFullyQualified(copy))
                {
                    var key = OwnedPath.Full(copy);
                    if (Unseen.TryGetValue(key, out var count))
                    {
                        if (count > 1)
                        {
                            // Further arrivals of the same copy remain, so it stays NotSeen until
                            // the last one is handed over.
                            Unseen[key] = count - 1;
                        }
                        else
                        {
                            Unseen.Remove(key);
                            // Replaces NotSeen with this stamp, which ForgetSeenLocked may drop
                            // once no pending ask still needs it.
                            Arrived[key] = askedAt;
                        }
                    }
                }
            }
            // Stamps no pending ask can still compare against are dropped straight away.
            ForgetSeenLocked();
        }
    }

    /// <summary>
    /// A draft saved mid-work (watching a scan holds each stamp it read, so a second scan
    /// started before the first finishes keeps what the first saw) has begun to name these
    /// copies: seen from that moment on, even when the run the copy was promised
    /// for is still running.
    /// </summary>
    private static void SeenInADraft(IEnumerable<string> named)
    {
        lock (HoldsGate)
        {
            // No arrivals are held, so the counter is not advanced and nothing is stamped.
            if (Arrived.Count == 0)
            {
                return;
            }
            // Unlike HandedOver, a draft naming the copy settles it at once: the Unseen count is
            // removed entirely, however many arrivals it counted.
            var askedAt = ++_observations;
            foreach (var copy in named)
            {
                if (!string.IsNullOrWhiteSpace(copy) && Path.IsPathFullyQualified(copy)
                    && Arrived.TryGetValue(OwnedPath.Full(copy), out var stamp) && stamp == NotSeen)
                {
                    // Only NotSeen entries are restamped. An already stamped arrival keeps its
                    // earlier stamp, so an ask that saw it as held keeps doing so.
                    Arrived[OwnedPath.Full(copy)] = askedAt;
                    Unseen.Remove(OwnedPath.Full(copy));
                }
            }
            ForgetSeenLocked();
        }
    }

    /// <summary>
    /// The ask's stamp is the current counter, taken without advancing it. Arrivals observed after
    /// this point get larger stamps and stay held for this ask.
    /// </summary>
    private static long Asking()
    {
        lock (HoldsGate)
        {
            // Registering the stamp as pending keeps ForgetSeenLocked from dropping any arrival
            // stamped after it while the ask runs.
            Pending.Add(_observations);
            return _observations;
        }
    }

    /// <summary>
    /// Must be called once for each Asking, including on failure, or the oldest pending stamp would
    /// pin the floor and Arrived would keep growing.
    /// </summary>
    private static void Asked(long askedAt)
    {
        lock (HoldsGate)
        {
            // Removes one occurrence only, so a second ask with the same stamp stays pending.
            Pending.Remove(askedAt);
            ForgetSeenLocked();
        }
    }

    /// <summary>
    /// Keeps what the next scan still has to tell apart: the oldest scan that asked and has
    /// not yet answered. A copy seen no later than that stamp has at worst been confirmed
    /// already. With no scan pending nothing is kept (the next scan starts
    /// after the present one).
    /// </summary>
    private static void ForgetSeenLocked()
    {
        // With no pending asks the floor is NotSeen - 1, so every stamped arrival goes and only
        // unobserved ones stay. Otherwise the floor is the oldest pending stamp. Held keeps a copy
        // only when its stamp is greater than the ask's, so a stamp at or below every pending ask
        // can no longer matter. Example: pending {3, 6} and Arrived {a: 3, b: 5, c: NotSeen} leave
        // b and c.
        var floor = Pending.Count == 0 ? NotSeen - 1 : Pending.Min();
        // The keys are copied to a list before removing, because a dictionary cannot be changed
        // while it is enumerated.
        foreach (var key in Arrived.Where(held => held.Value != NotSeen && held.Value <= floor).Select(held => held.Key).ToList())
        {
            Arrived.Remove(key);
        }
    }

    /// <summary>
    /// Whether a copy's record names only work under way (a holding), or one of these
    /// photographs' copies arrived for a run other than the scan's own, or there is no
    /// knowing: a PC-O scan excuses nothing.
    /// <paramref name="askedAt"/> is the scan's own stamp: the scan's own write
    /// keeps its names, and shows them at the next ask rather than this one.
    /// </summary>
    private static bool Held(string projectsRoot, string copy, long askedAt)
    {
        lock (HoldsGate)
        {
        // Every path being written right now counts, whatever its count. Arrivals count only when
        // stamped after this ask, and NotSeen always counts because it is larger than any stamp.
        List<string> referenced =
        [
            .. Landing.Keys,
            .. Arrived.Where(arrived => arrived.Value > askedAt).Select(arrived => arrived.Key),
        ];
        // Nothing is held at all, so no path work is needed.
        if (referenced.Count == 0)
        {
            return false;
        }
        // A direct match holds the copy. The comparison ignores case, like the tables' own keys.
        if (referenced.Contains(OwnedPath.Full(copy), StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }
        // the copies of the same device path that the other open records name, whatever
        // form their structured names wrote them in (intake/<name> and intake/<name>.__<hash>
        // are one copy); a copy this folder does not
        // hold names no copy at all (their backstops are --input and length-and-stamp)
        if (!OwnedPath.IsInside(copy, Path.Combine(projectsRoot, "converted"))
            && !OwnedPath.IsInside(copy, Path.Combine(projectsRoot, "cropped")))
        {
            return false;
        }
        var intake = Path.Combine(projectsRoot, "intake");
        // Only referenced intake photographs can have a converted or cropped copy derived from
        // them by name.
        foreach (var photograph in referenced.Where(photograph => OwnedPath.IsInside(photograph, intake)))
        {
            // the backend is the name's only maker, so a name's kind follows from its folder
            foreach (var intended in new[] { true, false })
            {
                if (OwnedPath.Same(copy, BackendPhotographReader.CopyPathFor(projectsRoot, photograph, intended))
                    || OwnedPath.Same(copy, JobCropCopyService.CropPathFor(projectsRoot, photograph, intended)))
                {
                    return true;
                }
            }
        }
        return false;
        }
    }

    /// <summary>Remembers what the project now opens, in the project folder.</summary>
    public static bool Record(string projectDir, IEnumerable<string> named)
    {
        // The manifest goes inside the project folder itself, so a blank folder is refused.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(named);

        // Blank entries are dropped and duplicates removed with a case-sensitive comparison, so
        // two spellings differing only in case are both kept.
        var copies = named.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.Ordinal).ToList();
        // The result is the helper's own success flag; on false the previous manifest, if any, is
        // what later scans read.
        return AtomicTextFile.TryReplace(
            Path.Combine(projectDir, ManifestFileName),
            AppJson.Serialize(copies, AppJsonContext.Default.ListString));
    }

    /// <summary>
    /// The copies the given Likeness projects name that no other project, no draft and not the
    /// open wizard still names; or, when a project folder or record could not be read, that it
    /// could not tell.
    /// </summary>
    /// <param name="projectsRoot">The projects folder to scan.</param>
    /// <param name="likenessFolders">Likeness projects whose copies are offered (at an open).</param>
    /// <param name="liveDraft">Copies the open wizard's own photographs name, in memory.</param>
    /// <param name="foldCase">Whether the filesystem folds the case in project paths, as
    /// PhotographCopy's own comparisons do.</param>
    public static CopyChoice OnlyUsedBy(
        string projectsRoot,
        IReadOnlyCollection<string> likenessFolders,
        IEnumerable<string> liveDraft,
        bool foldCase)
    {
        // Only the root must be non-blank; an empty folder list simply names nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(likenessFolders);
        ArgumentNullException.ThrowIfNull(liveDraft);

        // A fresh Scan for each call, so folder listings are read at most once per call and
        // reflect the disk as of that call.
        var scan = new Scan(projectsRoot, foldCase);
        List<string> named = new();
        foreach (var folder in likenessFolders)
        {
            // Each of the projects being opened is read strictly; the first unreadable record
            // aborts the whole answer and is reported by file.
            var unreadable = TryNamedBy(folder, named, UnreadableSet.ThisLikeness);
            if (unreadable is not null)
            {
                return CopyChoice.CouldNotTell(unreadable);
            }
        }

        // the folders of the likenesses being opened, which their new drafts do not name yet
        scan.Know(named);
        // The projects being opened are excluded from the scan, otherwise their own records would
        // count as another user of every copy they name.
        var draft = scan.InUse(liveDraft, likenessFolders);
        if (draft is not null)
        {
            // Offered are the copies derived from the names that nothing else uses and that still
            // exist on disk.
            return CopyChoice.Of(scan.CopiesOf(named)
                .Where(copy => !draft.Contains(copy) && File.Exists(copy)));
        }

        // nothing left on disk is confirmable too: there is nothing to answer with, and a
        // person whose folder could not be read should not be asked about what passes
        return scan.CopiesOf(named).Any(File.Exists)
            ? CopyChoice.CouldNotTell(scan.Unreadable)
            : CopyChoice.Of(Array.Empty<string>());
    }

    /// <summary>
    /// Every copy a retired photograph name mentions that nothing else claims, for the settings
    /// confirmation opened by a replacing rename, Remove, going back, closing or quitting.
    /// The released names' copies are
    /// this project's own copies of its photographs; the intake folder's copies are
    /// swept along when <paramref name="sweepIntake"/> is true. An intake copy made from a file
    /// outside the projects folder goes only when <paramref name="sourcesThere"/> says its file
    /// is still there; otherwise, when a released name leads to it, it is listed as kept for
    /// its file. Backend owned only, and only what no open record, no photograph elsewhere and
    /// no other project folder still holds.
    /// </summary>
    public static CopyChoice NoLongerUsed(string projectsRoot, IEnumerable<string> released, IEnumerable<string> liveDraft, bool sweepIntake, bool foldCase, System.Collections.Generic.IReadOnlySet<string>? sourcesThere = null)
    {
        // The released names and the live draft are each enumerated once, into lists, because they
        // are read more than once below.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(released);
        ArgumentNullException.ThrowIfNull(liveDraft);

        var scan = new Scan(projectsRoot, foldCase);
        var names = released.ToList();
        var elsewhere = liveDraft.ToList();
        // Every copy derived from the released names, including those reached through converted
        // and repaired parents.
        var copies = scan.CopiesOf(names);
        // only the copies the open wizard does not name are waited for
        copies.ExceptWith(scan.CopiesOf(elsewhere));
        // the replacement's record landed in this same moment but must be read, not overtaken
        AwaitSnapshotWithout(projectsRoot, scan, copies);
        // No folder is excluded: the project being released is read like any other, so a record it
        // still has on disk keeps its copies.
        var inUse = scan.InUse(elsewhere, Array.Empty<string>());
        if (inUse is null)
        {
            return CopyChoice.CouldNotTell(scan.Unreadable);
        }
        // a picked job folder's retired record names the copies its placement minted
        // even unsaved in an open draft,
        // which no name's set covers; swept only when a backend record prepared the
        // copy and nothing, record included, still holds it
        var sweep = scan.CopiesOf(names);
        if (sweepIntake)
        {
            // With the intake sweep every intake file is added, along with whatever each leads to.
            sweep.UnionWith(scan.CopiesOf(scan.IntakeFiles));
        }
        var intake = Path.Combine(projectsRoot, "intake");
        // Marks which candidates came from the released names, so only those are reported as kept
        // for their file.
        var inNames = scan.CopiesOf(names);
        var delete = new List<string>();
        var keptForTheirFile = new List<string>();
        foreach (var copy in sweep)
        {
            if (!inUse.Contains(copy) && File.Exists(copy))
            {
                // Anything not directly in the intake folder (converted, cropped or inside a
                // repaired group) goes once nothing uses it.
                if (!OwnedPath.Same(Path.GetDirectoryName(copy) ?? string.Empty, intake))
                {
                    delete.Add(copy);
                }
                else if (CopiedFromAFile(projectsRoot, copy))
                {
                    if (sourcesThere is not null && sourcesThere.Contains(OwnedPath.Full(copy)))
                    {
                        delete.Add(copy);
                    }
                    else if (inNames.Contains(copy))
                    {
                        keptForTheirFile.Add(copy);
                    }
                }
            }
        }
        // The deletion list and the kept list travel in one choice, and the caller's confirmation
        // shows both.
        return CopyChoice.Of(delete) with
        {
            KeptForTheirFile = keptForTheirFile,
        };
    }

    /// <summary>
    /// The intake copies in <paramref name="copies"/> whose source file is still where the
    /// copy's record says it came from, with the recorded length.
    /// Each drive's files are read on a thread of their own, and no caller
    /// waits longer than <paramref name="budget"/> for a drive that answers nothing: a copy not
    /// checked within the budget is not listed. With no <paramref name="copies"/> given, every
    /// copy the intake folder's .sources records name is looked at.
    /// </summary>
    internal static IReadOnlySet<string> SourcesStillThere(string projectsRoot, IEnumerable<string>? copies, TimeSpan budget)
    {
        // A null copy list means every recorded intake copy; an empty list means none.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        var intake = Path.Combine(projectsRoot, "intake");
        // Example: intake\.sources\a.png.json stands for intake\a.png.
        copies ??= RecordedCopies(intake);
        List<(string Copy, PhotographSource Source)> recorded = new();
        foreach (var copy in copies)
        {
            try
            {
                // Only copies directly in the intake folder have .sources records read here;
                // others are skipped.
                if (!OwnedPath.Same(Path.GetDirectoryName(copy) ?? string.Empty, intake))
                {
                    continue;
                }
                // A copy without a readable record cannot be checked and is never listed.
                var source = RecordedSourceOf(copy);
                if (source is not null)
                {
                    // Keys use OwnedPath.Full, so callers must normalise the same way before
                    // looking up; NoLongerUsed and SweepOnce both do.
                    recorded.Add((OwnedPath.Full(copy), source));
                }
            }
            catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
        // Concurrent because each drive's thread writes its confirmations at the same time as the
        // others.
        ConcurrentDictionary<string, bool> shown = new(StringComparer.Ordinal);
        if (recorded.Count == 0)
        {
            // No threads are started when nothing has a record.
            return new HashSet<string>(StringComparer.Ordinal);
        }
        // Grouped by path root: one long-running task per drive, files read one after another
        // within it. Example: sources on C:\ and D:\ give two tasks, so a drive that stalls holds
        // up only its own files.
        var reads = recorded
            .GroupBy(entry => DriveOf(entry.Source.FullPath), StringComparer.OrdinalIgnoreCase)
            .Select(drive => OnItsOwnThread(() =>
            {
                foreach (var (key, source) in drive)
                {
                    // the file as it is now: still there, and of the recorded length
                    var there = PhotographSource.Of(source.FullPath);
                    if (there is not null && there.Length == source.Length)
                    {
                        shown[key] = true;
                    }
                }
            }))
            .ToArray();
        try
        {
            // Waits at most the budget; the timeout result is not used. Reads still running keep
            // their threads, and only confirmations already stored when the set below is copied
            // are returned.
            Task.WaitAll(reads, budget);
        }
        catch (AggregateException)
        {
            // a drive that failed to answer leaves its copies unchecked
        }
        // A new set copied from the keys, so later writes by slow drives do not change what the
        // caller got.
        return new HashSet<string>(shown.Keys, StringComparer.Ordinal);
    }

    /// <summary>The same bounded reads as <see cref="SourcesStillThere"/>, from a thread of
    /// their own: the check waits on the drive's answer up to the budget, so it is taken off
    /// any caller that boot-adjacent work or a window's front must not
    /// wait on.</summary>
    internal static Task<IReadOnlySet<string>> SourcesStillThereAsync(string projectsRoot, IEnumerable<string>? copies, TimeSpan budget)
    {
        // The caller's sequence is copied on the caller's thread, so the worker never enumerates a
        // lazy sequence or a collection the caller keeps changing.
        List<string>? asked = copies is null ? null : [.. copies];
        // Returns at once; the task completes once the budget ends or every drive has answered,
        // whichever comes first.
        return OnItsOwnThread(() => SourcesStillThere(projectsRoot, asked, budget));
    }

    /// <summary>
    /// LongRunning gives the work a dedicated thread rather than a pool thread, so reads blocked on
    /// an unresponsive drive do not use up pool threads.
    /// </summary>
    private static Task OnItsOwnThread(Action work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// Same scheduling as the overload above, for work that returns a value through the task.
    /// </summary>
    private static Task<T> OnItsOwnThread<T>(Func<T> work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>
    /// The root of a path, so that <see cref="SourcesStillThere"/> reads each volume's files
    /// on their own thread, one after another within the volume and in parallel across
    /// volumes, and no drive that answers nothing holds another behind it.
    /// A path with no root shares the root-less group.
    /// </summary>
    private static string DriveOf(string path)
    {
        try
        {
            // Example: D:\photos\a.jpg has root D:\, and a relative path has the empty root;
            // groups compare roots ignoring case.
            return Path.GetPathRoot(path) ?? string.Empty;
        }
        catch (ArgumentException)
        {
            // A path the platform rejects joins the root-less group instead of failing the whole
            // check.
            return string.Empty;
        }
    }

    /// <summary>
    /// The intake folder's recorded copies, from its .sources records.
    /// </summary>
    private static List<string> RecordedCopies(string intake)
    {
        // Records live in a .sources subfolder of the intake folder; a missing folder means no
        // recorded copies.
        var folder = Path.Combine(intake, SourcesFolder);
        try
        {
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            // <copy>.json in the .sources folder names its copy beside that folder
            return Directory.EnumerateFiles(folder, "*.json")
                .Select(record =>
                {
                    var name = Path.GetFileName(record);
                    // The .json ending is cut off to give the copy's file name, which is joined to
                    // the intake folder rather than to .sources.
                    return Path.Combine(intake, name[..^".json".Length]);
                })
                .ToList();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // An unreadable records folder lists nothing, so no intake copy is confirmed through
            // it.
            return new List<string>();
        }
    }

    /// <summary>
    /// Those of <paramref name="candidates"/> that are the backend's copies and that nothing
    /// else names, for a project's per-image removal. Proposed only, through a
    /// confirmation, by the same rules as the whole-photograph prompt: nothing outside the
    /// backend's folders, nothing the open wizard, another project or a draft names. When a
    /// project cannot be read, the choice says it could not tell.
    /// </summary>
    public static CopyChoice UsedByNoOther(string projectsRoot, IEnumerable<string> candidates, string likenessFolder, IEnumerable<string> liveDraft, bool foldCase)
    {
        // Unlike the other queries, the project folder is required here, since it is excluded from
        // the in-use scan.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentException.ThrowIfNullOrWhiteSpace(likenessFolder);
        ArgumentNullException.ThrowIfNull(liveDraft);

        var scan = new Scan(projectsRoot, foldCase);
        // Chooses the comparer that duplicate removal and the wait below use, following the
        // caller's case-folding setting.
        var paths = foldCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // Non-copies are dropped before anything else, so a candidate outside the backend's
        // folders can never be offered.
        var shared = candidates.Where(copy => IsSharedCopy(projectsRoot, copy))
            .Select(OwnedPath.Full).Distinct(paths)
            .ToList();
        if (shared.Count == 0)
        {
            // Nothing to offer, so no draft wait or folder scan is done.
            return CopyChoice.Of(Array.Empty<string>());
        }
        // the photographs being opened, whose transfer refresh repairs are the same moment
        AwaitSnapshotWithout(projectsRoot, scan, new HashSet<string>(shared, paths));
        // The project whose images are being removed is excluded, so only other projects, drafts
        // and the open wizard keep a candidate.
        var inUse = scan.InUse(liveDraft, [likenessFolder]);
        // Offered are candidates nothing else uses that still exist; an unreadable record gives
        // CouldNotTell with that record.
        return inUse is null
            ? CopyChoice.CouldNotTell(scan.Unreadable)
            : CopyChoice.Of(shared.Where(copy => !inUse.Contains(copy) && File.Exists(copy)));
    }

    /// <summary>
    /// Deletes, once, the backend's copies that nothing names — copies no project, draft or
    /// record opens. An intake copy
    /// made from a file outside the projects folder goes only while that file is still where
    /// its record says. Afterwards the intake folder's orphaned source
    /// records and the repaired folder's empty groups go too.
    /// </summary>
    /// <param name="projectsRoot">The projects folder to scan.</param>
    /// <param name="markerFile">The sweep's marker file: a sweep whose deletions all went
    /// writes it, one that could not tell which copies nothing names, or left one on disk,
    /// does not, and a present marker turns the call into a no-op.
    /// </param>
    internal static LeftoverCopySweep SweepOnce(string projectsRoot, string markerFile, bool foldCase)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(markerFile);
        // A present marker ends the call at once: no folder is read and nothing is deleted.
        if (File.Exists(markerFile))
        {
            return LeftoverCopySweep.AlreadyDone;
        }
        var scan = new Scan(projectsRoot, foldCase);
        // No live draft and no excluded folder: every project folder and every draft file counts
        // as a user.
        var inUse = scan.InUse(Array.Empty<string>(), Array.Empty<string>());
        if (inUse is null)
        {
            // an unreadable project may name any copy: the next sweep tries again
            SweepOrphanedSources(Path.Combine(projectsRoot, "intake"));
            return LeftoverCopySweep.CouldNotTell;
        }
        var intake = Path.Combine(projectsRoot, "intake");
        var delete = new List<string>();
        var keptForTheirFile = new List<string>();
        // Every shared file on disk: the intake, cropped and converted files plus every repaired
        // copy, linked or not.
        foreach (var copy in scan.CopiesOnDisk())
        {
            if (!inUse.Contains(copy))
            {
                if (!OwnedPath.Same(Path.GetDirectoryName(copy) ?? string.Empty, intake))
                {
                    // Non-intake copies that nothing uses go without further checks.
                    delete.Add(copy);
                }
                else if (CopiedFromAFile(projectsRoot, copy))
                {
                    // An intake copy of an outside file is held back until its source is confirmed
                    // below. An intake copy with no usable source record is not deleted by the
                    // sweep.
                    keptForTheirFile.Add(copy);
                }
            }
        }
        // a copy of a file that is still where it was recorded can go: the file itself remains
        if (keptForTheirFile.Count > 0)
        {
            // Bounded by SourceLookBudget; a drive that does not answer in time leaves its copies
            // in place for a later sweep.
            var there = SourcesStillThere(projectsRoot, keptForTheirFile, SourceLookBudget);
            // Looked up in normalised form, matching the keys SourcesStillThere returns.
            delete.AddRange(keptForTheirFile.Where(copy => there.Contains(OwnedPath.Full(copy))));
        }

        // The public Delete takes its own ask stamp, so copies held or arriving during the sweep
        // are skipped and reported as held.
        var result = Delete(projectsRoot, delete);
        // a record whose copy is gone describes nothing any more
        SweepOrphanedSources(intake);
        RemoveEmptyRepairGroups(projectsRoot);
        // the mark is written only when every chosen copy went, so a copy left on disk is
        // tried again by the next sweep
        var markVerdict = true;
        // Checks the disk rather than the result lists: a held, failed or re-created copy still
        // present stops the marker.
        foreach (var kept in delete)
        {
            if (File.Exists(kept))
            {
                markVerdict = false;
                break;
            }
        }
        // A marker that cannot be written also counts as not done, so the sweep is tried again.
        if (markVerdict && !TryMarkSwept(markerFile))
        {
            markVerdict = false;
        }
        // Reports whether the marker now stands and which copies were deleted.
        return new LeftoverCopySweep(markVerdict, result.Deleted);
    }

    /// <summary>
    /// Waits, up to the snapshot budget, until the wizard's draft file in the projects folder
    /// reads whole and names none of <paramref name="copies"/>, and — when the draft was there
    /// as the wait began — is still there, so a save while the window is
    /// open is read rather than raced.
    /// </summary>
    private static void AwaitSnapshotWithout(string projectsRoot, Scan scan, HashSet<string> copies)
    {
        // No candidates means nothing to wait for, so the caller is not delayed.
        if (copies.Count == 0)
        {
            return;
        }
        // Only this one draft file is polled; other drafts matching the draft pattern are read
        // later by InUse.
        var draftFile = Path.Combine(projectsRoot, "wizard-draft.json");
        // Remembers whether the draft existed when the wait began, so its disappearance during a
        // rewrite is waited out.
        var watchingCurrent = File.Exists(draftFile);
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // one draft read per round, so the polling holds no handle on the draft the
            // wizard is trying to write
            List<string> drafts = new();
            // Done when the draft reads whole (a missing draft counts as read and naming nothing),
            // names no candidate, and has not vanished after being present at the start. A
            // half-written draft is reported as incomplete under the strict read and keeps the
            // loop going.
            if (TryCollect(draftFile, drafts, strict: true, out bool _, out bool currentMissing) is null
                && !scan.CopiesOf(drafts).Overlaps(copies)
                && !(currentMissing && watchingCurrent))
            {
                return;
            }
            if (clock.Elapsed >= SnapshotBudget)
            {
                // After SnapshotBudget the wait gives up without an error; InUse then reads
                // whatever is on disk, and a torn draft still counts through its mentions.
                return;
            }
            // Polls every 20 ms, so the 5-second budget allows roughly 250 reads.
            Thread.Sleep(TimeSpan.FromMilliseconds(20));
        }
    }

    /// <summary>
    /// <see cref="Delete"/> asked on its own thread, returning its result through the task:
    /// tidying up at boot begins on a
    /// thread of its own rather than on the dialog's, so boot-adjacent work is never holding the
    /// thread. Delete's asking is registered before it returns (<see cref="Register"/>), so
    /// writes asked after this call returns queue behind the deletion: an open on the same
    /// projects folder waits for the tidy-up rather than racing it over the same copies.
    /// </summary>
    public static Task<PhotographCopyRelease> ReleaseAsync(string projectsRoot, Func<CopyChoice> choose)
    {
        // The root is checked here, before a stamp is taken, so a bad call leaves no stray pending
        // ask.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(choose);
        // The stamp is taken synchronously before the task exists, so arrivals observed after this
        // call returns stay held for this release.
        return Register(projectsRoot, Asking(), choose);
    }

    /// <summary>
    /// <see cref="ReleaseAsync"/> for a caller whose offer moment must observe a read of the
    /// folder before deciding: the caller's stamp predates <paramref name="lookFirst"/>,
    /// so copies arriving while the look runs — and therefore counted as seen when the look
    /// reads their draft — are still ahead of the stamp, and the verdict must wait for the
    /// look before it may exclude them. <paramref name="choose"/> receives whatever the look
    /// returned: an unfinished look counts as nothing seen.
    /// </summary>
    internal static Task<PhotographCopyRelease> ReleaseAfterLookAsync(string projectsRoot, Task<IReadOnlySet<string>> lookFirst, Func<IReadOnlySet<string>, CopyChoice> choose)
    {
        // All three arguments are checked before a stamp is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(lookFirst);
        ArgumentNullException.ThrowIfNull(choose);
        // The stamp is taken now, before the look finishes: copies the look sees arriving get
        // later stamps and stay held for this ask.
        var askedAt = Asking();
        // Register runs only once the look has finished in any state, so this release joins the
        // folder's chain at that point, not at call time. A faulted or cancelled look passes an
        // empty set. Unwrap flattens the nested task so the caller awaits the release itself.
        return lookFirst.ContinueWith(looked => Register(projectsRoot, askedAt, () => choose(
            looked.Status == TaskStatus.RanToCompletion ? looked.Result : new HashSet<string>())), CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// One retirement per projects folder at a time: the next appends to the current one's
    /// task, so no write can ask while deletions are in flight, and the holds' stamps
    /// keep their order. An exception faults the chain, which an image open
    /// already treats as an unanswered confirmation.
    /// </summary>
    private static Task<PhotographCopyRelease> Register(string projectsRoot, long askedAt, Func<CopyChoice> choose)
    {
        // Chains are keyed by normalised root in a case-insensitive table, so two spellings of one
        // projects folder share a chain.
        var key = OwnedPath.Full(projectsRoot);
        lock (Releases)
        {
            // Without an earlier release the new one starts from a completed task and runs at
            // once.
            var after = Releases.TryGetValue(key, out var earlier) ? earlier : Task.CompletedTask;
            // The continuation runs whatever the earlier link's outcome, since the stored tail
            // never faults.
            var task = after.ContinueWith(
                _ =>
                {
                    try
                    {
                        // The choice is computed inside the chain, after earlier deletions have
                        // finished, so its scan sees their result.
                        var choice = choose();
                        var unreadable = choice.Unreadable;
                        // An unreadable record means nothing is deleted; the empty release carries
                        // the record for the caller to report.
                        return unreadable is not null
                            ? new PhotographCopyRelease(Array.Empty<string>(), Array.Empty<string>()) { Unreadable = unreadable }
                            : Delete(projectsRoot, choice.Copies, askedAt) with
                            {
                                // the chosen changes the confirmation decided are part of the
                                // same choice (the repair-era settings siblings), set after
                                // the deletion rather than widening what it asks about too
                                KeptForTheirFile = choice.KeptForTheirFile,
                            };
                    }
                    finally
                    {
                        // Always releases the stamp, even when choose or Delete throws, so the
                        // hold tables can be trimmed again.
                        Asked(askedAt);
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default);
            // The stored tail swallows this task's outcome, so the next release and SettledAsync
            // never see its exception; the task returned to the caller still faults.
            Releases[key] = task.ContinueWith(static _ => { }, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
            return task;
        }
    }

    /// <summary>
    /// True deletions begun before this are over: a new closing or renaming behind one
    /// writes on a thread of its own rather than on the dialog's, and waits here instead of
    /// freezing the window while a conversion's files open under antivirus.
    /// </summary>
    internal static Task SettledAsync(string projectsRoot)
    {
        lock (Releases)
        {
            // Returns the current tail, which never faults, or a completed task when nothing was
            // ever registered for this folder.
            return Releases.TryGetValue(OwnedPath.Full(projectsRoot), out var earlier) ? earlier : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Deletes the copies the person chose, containment re-checked at the moment of deletion
    /// (projects folder only). Returns what was gone and what
    /// could not be removed.
    /// <para/>
    /// At the moment of deletion, the
    /// arrival gate serialises against an arriving write, and two asks keep a write that
    /// arrived after the scan from being deleted together with what was vetted: a copy held
    /// for a record written after the ask (closing behind the confirmation), or one that landed
    /// after the scan and never asked because its run was prepared while the window was open (a
    /// copy where there was none when the list began). Those stay, until a sweep that runs after
    /// their maker finishes asks about them; an asked write stays too, until the person's choice
    /// says otherwise.
    /// </summary>
    /// <param name="projectsRoot">The projects folder whose copies may be deleted.</param>
    /// <param name="copies">Every copy the person chose (PhotographCopy.Path).</param>
    public static PhotographCopyRelease Delete(string projectsRoot, IEnumerable<string> copies)
    {
        // Checked before a stamp is taken, so a bad call leaves nothing pending.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentNullException.ThrowIfNull(copies);

        // A direct call still takes an ask stamp, so writes arriving after this point are held
        // back like those of a chained release.
        var askedAt = Asking();
        try
        {
            return Delete(projectsRoot, copies, askedAt);
        }
        finally
        {
            // Released in finally, so a failed deletion does not leave the stamp pending.
            Asked(askedAt);
        }
    }

    private static PhotographCopyRelease Delete(string projectsRoot, IEnumerable<string> copies, long askedAt)
    {
        List<string> deleted = new();
        List<string> undeleted = new();
        List<string> held = new();
        foreach (var copy in copies)
        {
                // A path outside the backend's folders is skipped silently and appears in neither
                // result list.
                if (IsSharedCopy(projectsRoot, copy))
                {
                    // the withheld names: what a record written after the scan may still name,
                    // or a write that was where the confirmation said there was none (below)
                    lock (ArrivalGate)
                    {
                    // Checked under ArrivalGate, so an arriving write either completes before this
                    // check (and is seen as held) or waits until this copy's deletion is over.
                    if (Held(projectsRoot, copy, askedAt))
                    {
                        // A held copy is reported both as undeleted and as held, so callers can
                        // tell it was kept on purpose.
                        undeleted.Add(copy);
                        held.Add(copy);
                        continue;
                    }
                    try
                    {
                        if (!File.Exists(copy))
                        {
                            // Already gone: its source record is dropped and the copy is reported
                            // in neither list.
                            ForgetSource(copy);
                            continue;
                        }
                        var attributes = File.GetAttributes(copy);
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                        {
                            // The read-only attribute is cleared first, because File.Delete fails
                            // on read-only files on Windows.
                            File.SetAttributes(copy, attributes & ~FileAttributes.ReadOnly);
                        }
                        File.Delete(copy);
                    }
                    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
                    {
                        undeleted.Add(copy);
                        continue;
                    }
                    // read back under the same gate: a re-created
                    // copy is not this deletion's
                    if (!File.Exists(copy))
                    {
                        // the record no longer describes a copy: the backup can go
                        ForgetSource(copy);
                    }
                    }

                    // Checked outside the gate: a copy present again is reported undeleted;
                    // otherwise it counts as deleted and leaves its repair group's record.
                    if (File.Exists(copy))
                    {
                        undeleted.Add(copy);
                    }
                    else
                    {
                        deleted.Add(copy);
                        ForgetPreparedCopy(projectsRoot, copy);
                    }
                }
        }
        // Every chosen shared copy ends in at most one of deleted and undeleted; held is a subset
        // of undeleted.
        return new PhotographCopyRelease(deleted, undeleted) { Held = held };
    }

    /// <summary>
    /// Records where an intake copy came from — device path, length and last write — in the
    /// .sources folder beside the copy.
    /// Returns false when the record could not be written: the copy is
    /// usable without it.
    /// </summary>
    internal static bool RecordSource(string copy, PhotographSource source)
    {
        // Both the copy path and the source are required; the record's location follows from the
        // copy's path.
        ArgumentException.ThrowIfNullOrWhiteSpace(copy);
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            // The JSON is built in memory, so the file is written with one replace and never half
            // written by this method.
            var bytes = new System.Buffers.ArrayBufferWriter<byte>();
            // The writer must be disposed, which flushes it, before WrittenSpan is read, or the
            // buffer may be missing its last bytes.
            using (var writer = new Utf8JsonWriter(bytes))
            {
                writer.WriteStartObject();
                writer.WriteString(SourceKey, source.FullPath);
                writer.WriteNumber(LengthKey, source.Length);
                writer.WriteNumber(WrittenKey, source.WrittenTicks);
                writer.WriteEndObject();
            }
            // The record sits at <copy folder>/.sources/<copy name>.json; example:
            // C:\P\intake\a.png gives C:\P\intake\.sources\a.png.json.
            return AtomicTextFile.TryReplace(SourceRecordOf(copy), Encoding.UTF8.GetString(bytes.WrittenSpan));
        }
        catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Path errors make the method return false instead of throwing; the copy remains
            // usable.
            return false;
        }

    }

    /// <summary>
    /// Whether <paramref name="copy"/> is a copy the converting service made of a file outside
    /// the projects folder, by the record its run left, and still has the
    /// recorded length.
    /// </summary>
    internal static bool CopiedFromAFile(string projectsRoot, string copy)
    {
        // Neither argument may be blank, since the record's path is built from the copy's.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(copy);
        // only backend-formatted device paths: a confirmed copy may not come from inside the
        // projects folder, whatever settings record misnames the file
        var recorded = RecordedSourceOf(copy);
        // No readable record means the copy is not treated as made from an outside file.
        if (recorded is null)
        {
            return false;
        }
        try
        {
            // The recorded source must be a fully qualified path outside the projects folder; a
            // record pointing at the root or into it never counts.
            if (!Path.IsPathFullyQualified(recorded.FullPath)
                || OwnedPath.Same(recorded.FullPath, projectsRoot)
                || OwnedPath.IsInside(recorded.FullPath, projectsRoot))
            {
                return false;
            }
            // The copy's current length must equal the recorded source length. Example: recorded
            // 2048, copy 2048 gives true; a copy rewritten to 3000 bytes gives false.
            var there = new FileInfo(copy);
            return there.Exists && there.Length == recorded.Length;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Any error while checking means no, so callers keep the copy.
            return false;
        }
    }

    /// <summary>
    /// The source a copy's record names, or null when there is no readable record that
    /// names one.
    /// </summary>
    private static PhotographSource? RecordedSourceOf(string copy)
    {
        try
        {
            // The whole record is read and parsed at once; the document is disposed when the
            // method returns.
            using var document = JsonDocument.Parse(File.ReadAllBytes(SourceRecordOf(copy)));
            var source = document.RootElement;
            // All three keys are required. A missing key, a wrong value type or a number out of
            // range is caught below.
            return new PhotographSource(source.GetProperty(SourceKey).GetString() ?? string.Empty, source.GetProperty(LengthKey).GetInt64(), source.GetProperty(WrittenKey).GetInt64());
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or NotSupportedException)
        {
            // Any read or parse failure gives null, which CopiedFromAFile and SourcesStillThere
            // both treat as no record.
            return null;
        }
    }

    /// <summary>
    /// The null-forgiving operator assumes the copy path has a directory, which holds for the fully
    /// qualified copies used here.
    /// </summary>
    private static string SourceRecordOf(string copy) =>
        Path.Combine(Path.GetDirectoryName(copy)!, SourcesFolder, Path.GetFileName(copy) + ".json");

    /// <summary>Deletes a copy's source record, if it can.</summary>
    private static void ForgetSource(string copy)
    {
        try
        {
            // File.Delete does not throw for a missing file, and a missing .sources folder is an
            // IOException caught below, so forgetting is idempotent.
            File.Delete(SourceRecordOf(copy));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    /// <summary>
    /// A discarded copy's source record may go once the copy itself is gone:
    /// a copy still in place keeps
    /// its record. The folder's other orphaned records go with it.
    /// </summary>
    internal static void ForgetDiscarded(string copy)
    {
        // A blank copy path is refused, since the record and folder are derived from it.
        ArgumentException.ThrowIfNullOrWhiteSpace(copy);
        // the record goes under the arrival gate along with the copy
        lock (ArrivalGate)
        {
            // A copy still present keeps its record; only a deleted copy's record goes.
            if (!File.Exists(copy))
            {
                ForgetSource(copy);
            }

        // the .sources folder empties with its last record
        var directory = Path.GetDirectoryName(copy);
        // A bare file name has no directory, so no folder is swept.
        if (directory is { Length: > 0 })
        {
            // Monitor locks are re-entrant, so the nested lock on ArrivalGate inside the sweep
            // does not deadlock.
            SweepOrphanedSources(directory);
        }
        }
    }

    /// <summary>
    /// Deletes the .sources records in a folder whose copies are no longer there.
    /// </summary>
    private static void SweepOrphanedSources(string folder)
    {
        // the members' work moves copies and records inside these folders; a record's
        // delete between the move and this check would read its own arrival as an orphan
        lock (ArrivalGate)
        {
            // Records sit in the .sources subfolder of the given folder; without it there is
            // nothing to sweep.
            var folderRecords = Path.Combine(folder, SourcesFolder);
            if (!Directory.Exists(folderRecords))
            {
                return;
            }
            List<string> records;
            try
            {
                // Listed into a list first, so deleting records does not disturb the enumeration.
                records = Directory.EnumerateFiles(folderRecords, "*.json").ToList();
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // An unreadable folder is skipped without error.
                return;
            }
            foreach (var record in records)
            {
                try
                {
                    // the record's own name spells its copy's
                    var recordName = Path.GetFileName(record);
                    // Names that are only ".json" or that do not end in it are left alone, since
                    // no copy name can be cut from them.
                    if (recordName.Length <= ".json".Length || !recordName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Example: .sources\b.jpg.json is deleted when the folder has no b.jpg.
                    if (!File.Exists(Path.Combine(folder, recordName[..^".json".Length])))
                    {
                        File.Delete(record);
                    }
                }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            }
        }
    }

    /// <summary>
    /// Deletes the repair groups that hold nothing but their sources record: such a group has
    /// nothing to settle against, and its record goes with it. A group holding any other file
    /// stays.
    /// </summary>
    private static void RemoveEmptyRepairGroups(string projectsRoot)
    {
        // Only the immediate subfolders of repaired are treated as groups.
        var repaired = Path.Combine(projectsRoot, "repaired");
        if (!Directory.Exists(repaired))
        {
            return;
        }
        List<string> groups;
        try
        {
            // Listed up front, so removing groups does not disturb the enumeration.
            groups = Directory.EnumerateDirectories(repaired).ToList();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return;
        }
        foreach (var group in groups)
        {
            try
            {
                var records = Path.Combine(group, "sources.json");
                // A group whose only entry is sources.json qualifies, and so does an entirely
                // empty group, since All over no entries is true.
                if (!Directory.EnumerateFileSystemEntries(group).All(entry => OwnedPath.Same(entry, records)))
                {
                    continue;
                }
                if (File.Exists(records))
                {
                    // The record goes first, because Directory.Delete without recursion fails on a
                    // folder that still holds files.
                    File.Delete(records);
                }
                // If the group gained an entry since the check, this fails and the error is
                // swallowed, so the group stays.
                Directory.Delete(group);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    private static bool TryMarkSwept(string markerFile)
    {
        try
        {
            // The marker's folder is created if needed, so the first sweep on a fresh profile can
            // still leave its mark.
            var directory = Path.GetDirectoryName(markerFile);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // The content is never read; only the file's existence matters to SweepOnce.
            File.WriteAllText(markerFile, "swept\n");
            // a writer masked by a filter still leaves no mark behind
            return File.Exists(markerFile);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Any failure means no marker, so the sweep will run again.
            return false;
        }
    }

    /// <summary>
    /// Drops a deleted copy from its repair group's sources record; when nothing but the
    /// record is left in the group, the group goes, its record and all.
    /// </summary>
    private static void ForgetPreparedCopy(string projectsRoot, string copy)
    {
        try
        {
            var repaired = Path.Combine(projectsRoot, "repaired");
            var directory = Path.GetDirectoryName(copy);
            // Only a copy directly inside a repair group (its parent's parent is the repaired
            // folder) has a group record to update.
            if (directory is null || Path.GetDirectoryName(directory) is not { } parent || !OwnedPath.Same(parent, repaired))
            {
                return;
            }
            // the copy's own entry in the group's sources record goes with its file
            var knownSources = DatasetFixService.ReadSources(directory);
            // The record is rewritten only when it actually named this copy.
            if (knownSources is not null && knownSources.Remove(Path.GetFileName(copy)))
            {
                DatasetFixService.WriteSources(directory, knownSources);
            }
            var records = Path.Combine(directory, "sources.json");
            // Nothing left but the record, or nothing at all, removes the group the same way
            // RemoveEmptyRepairGroups does.
            if (Directory.EnumerateFileSystemEntries(directory).All(entry => OwnedPath.Same(entry, records)))
            {
                File.Delete(records);
                Directory.Delete(directory);
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Collects the paths a project folder's records name into <paramref name="into"/>, or
    /// returns the record that could not be read.
    /// </summary>
    private static UnreadableRecord? TryNamedBy(string likenessFolder, List<string> into, UnreadableSet set)
    {
        // The manifest and two project files are read in order, and every fully qualified string
        // in each counts, not only copy paths.
        foreach (var name in new[] { ManifestFileName, "project.calletec.json", "project.lorastudio.json" })
        {
            var file = Path.Combine(likenessFolder, name);
            // A missing file names nothing and is not an error, so a project never opened with the
            // wizard reads as naming only its project file's paths.
            var unreadable = TryCollect(file, into, strict: true);
            if (unreadable is not null)
            {
                // The first failing file is reported with the caller's set, so the person is told
                // which record and which kind of project blocked the answer.
                return new UnreadableRecord(file, unreadable.Value, set);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads <paramref name="file"/>'s strings into <paramref name="into"/>, or returns why
    /// not. A file that reads fine but does not parse yet reports <see cref="UnreadableReason.Incomplete"/>
    /// when <paramref name="strict"/>: a converting service may be about to write exactly that
    /// file. A file that is not there
    /// reads as naming nothing.
    /// </summary>
    private static UnreadableReason? TryCollect(string file, List<string> into, bool strict) =>
        TryCollect(file, into, strict, out _);

    /// <summary>
    /// <see cref="TryCollect(string,List{string},bool)"/> with a file that did not parse
    /// flagged as torn.
    /// </summary>
    private static UnreadableReason? TryCollect(string file, List<string> into, bool strict, out bool torn) =>
        TryCollect(file, into, strict, out torn, out _);

    /// <summary>
    /// <see cref="TryCollect(string,List{string},bool,out bool)"/> with a file that is not
    /// there flagged as missing too.
    /// </summary>
    private static UnreadableReason? TryCollect(string file, List<string> into, bool strict, out bool torn, out bool missing)
    {
        // Both flags start false, so only the failing branch sets one.
        torn = false;
        missing = false;
        byte[] bytes;
        try
        {
            // The whole file is read at once, so no handle stays open on a file a writer may be
            // replacing.
            bytes = File.ReadAllBytes(file);
        }
        catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException)
        {
            // a file that is not there yet is not an unreadable one: a project's record
            // appears once the project has been opened with the wizard
            missing = true;
            // A missing folder counts like a missing file: nothing named, nothing unreadable.
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // A file that cannot be opened for lack of rights is reported as not allowed.
            return UnreadableReason.NotAllowed;
        }
        catch (IOException failure)
        {
            // Other IO failures are sorted by their HResult below.
            return ReasonOf(failure);
        }
        var span = bytes.AsSpan();
        // A UTF-8 byte-order mark is skipped, since Utf8JsonReader does not skip one by itself.
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            span = span[3..];
        }
        // Comments and trailing commas are tolerated, so hand-edited JSON still reads.
        var reader = new Utf8JsonReader(span, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        try
        {
            while (reader.Read())
            {
                // Only string values are taken, since property names are a separate token type,
                // and only fully qualified paths, so names, hashes and relative paths are ignored.
                if (reader.TokenType == JsonTokenType.String
                    && reader.GetString() is { } value
                    && Path.IsPathFullyQualified(value))
                {
                    into.Add(value);
                }
            }
            // Strings gathered before a parse error stay in the list; for a non-strict draft those
            // partial names still count.
            return null;
        }
        catch (JsonException)
        {
            torn = true;
            // Strict reads report a torn file as incomplete; non-strict reads accept it and only
            // raise the torn flag.
            return strict ? UnreadableReason.Incomplete : null;
        }

    }

    /// <summary>
    /// Only the low 16 bits of the HResult are compared: values 32 and 33 map to InUse and any
    /// other to Unreachable. Example: an HResult whose low 16 bits are 33 gives InUse.
    /// </summary>
    private static UnreadableReason ReasonOf(IOException failure) =>
        (failure.HResult & 0xFFFF) is 32 or 33 ? UnreadableReason.InUse : UnreadableReason.Unreachable;

    /// <summary>
    /// A Scan serves one call. It lists folders and reads repair groups the first time they are
    /// needed and never refreshes them, so files written after that moment are not seen by it.
    /// </summary>
    private sealed class Scan
    {
        // the most combinations Match tries for one repaired group before it gives up
        private const int MostSetsTried = 4096;
        /// <summary>
        /// The projects folder every derived path is built under.
        /// </summary>
        private readonly string _projectsRoot;
        /// <summary>
        /// Passed to the backend's name functions, so computed copy names match the caller's
        /// filesystem.
        /// </summary>
        private readonly bool _foldCase;
        /// <summary>
        /// Every path set and index in the scan uses this comparer, so case folding is decided
        /// once.
        /// </summary>
        private readonly StringComparer _paths;
        /// <summary>
        /// Photographs (not converted or repaired copies) named so far; they feed the stem index
        /// and the converted-copy index.
        /// </summary>
        private readonly HashSet<string> _known;
        /// <summary>
        /// Every fully qualified path named so far, derived or not; MadeFrom leaves out repaired
        /// copies found here, since they are named on their own.
        /// </summary>
        private readonly HashSet<string> _named;
        /// <summary>
        /// Lazily listed folder contents, filled on first use and then reused.
        /// </summary>
        private List<string>? _intakeFiles;
        private List<string>? _croppedFiles;
        private List<string>? _sharedFiles;
        /// <summary>
        /// Set once the intake and cropped files have been added to the stem index, so MatchByName
        /// seeds it only once.
        /// </summary>
        private bool _stemsSeeded;
        /// <summary>
        /// Converted-copy path to the photographs whose converted copy it is, the reverse of
        /// CopyPathFor.
        /// </summary>
        private Dictionary<string, List<string>>? _byConvertedCopy;
        /// <summary>
        /// Derived files on disk; AddWithEveryCopyOf follows a chain further only through files in
        /// this set.
        /// </summary>
        private HashSet<string>? _derivedOnDisk;
        /// <summary>
        /// Repaired copy to the photograph it was made from, from a group record or a name match.
        /// </summary>
        private Dictionary<string, string>? _sourceOf;
        /// <summary>
        /// Reverse of _sourceOf: photograph to its repaired copies.
        /// </summary>
        private Dictionary<string, List<string>>? _madeFrom;
        /// <summary>
        /// Repair groups with copies not yet linked, kept with their records so matching can be
        /// retried as more photographs become known.
        /// </summary>
        private List<(string Folder, Dictionary<string, string> Recorded, List<string> Unmatched)>? _unmatched;
        /// <summary>
        /// File name without extension to the paths bearing it; compared ignoring case whatever the
        /// folding setting.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _byStem = new(StringComparer.OrdinalIgnoreCase);

        public Scan(string projectsRoot, bool foldCase)
        {
            _projectsRoot = projectsRoot;
            _foldCase = foldCase;
            // Chosen once; the sets below and every lazy index are built with it.
            _paths = foldCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            _known = new HashSet<string>(_paths);
            _named = new HashSet<string>(_paths);
        }

        /// <summary>
        /// Set only by InUse when it returns null, naming what could not be read.
        /// </summary>
        public UnreadableRecord? Unreadable { get; private set; }

        /// <summary>
        /// Listed on first use only; a later file in intake is not seen by this scan.
        /// </summary>
        public List<string> IntakeFiles => _intakeFiles ??= Files(Path.Combine(_projectsRoot, "intake"));

        private List<string> CroppedFiles => _croppedFiles ??= Files(Path.Combine(_projectsRoot, "cropped"));

        /// <summary>The derived directories' files: a backend-made copy whose source is the
        /// other copy is still derivative of the same photograph.</summary>
        private HashSet<string> DerivedOnDisk
        {
            get
            {
                if (_derivedOnDisk is null)
                {
                    // Repair groups are read first, so their linked and unmatched copies exist to
                    // be added.
                    EnsureRepairs();
                    _derivedOnDisk = new HashSet<string>(_paths);
                    _derivedOnDisk.UnionWith(Files(Path.Combine(_projectsRoot, "converted")));
                    _derivedOnDisk.UnionWith(CroppedFiles);
                    // Linked repaired copies; Link keeps this set current for copies linked after
                    // it is built.
                    _derivedOnDisk.UnionWith(_sourceOf!.Keys);
                    foreach (var group in _unmatched!)
                    {
                        // Unmatched repaired copies count as derived too, so a chain through them
                        // is followed.
                        _derivedOnDisk.UnionWith(group.Unmatched);
                    }
                }
                return _derivedOnDisk;
            }
        }

        /// <summary>
        /// Widens what the scan looks at to the photographs a name outside the scan's known
        /// sets named (multiple repaired sets): later mentions may name derived
        /// copies of the newly known photographs, so repaired groups not yet matched are
        /// matched again.
        /// </summary>
        public void Know(IEnumerable<string> paths)
        {
            var widened = false;
            foreach (var path in paths)
            {
                // Blank, relative or malformed paths are ignored.
                if (!IsFull(path))
                {
                    continue;
                }
                var full = OwnedPath.Full(path);
                _named.Add(full);
                // Converted and repaired copies are recorded as named but never become known
                // photographs, so they are not indexed as sources.
                if (!IsDerived(path) && _known.Add(full))
                {
                    // Indexed both in normalised form and as written, so a later stem lookup finds
                    // either spelling.
                    AddByStem(full);
                    AddByStem(path);
                    if (_byConvertedCopy is not null)
                    {
                        // Keeps an already built converted index current; if it is not built yet,
                        // its lazy build includes _known.
                        IndexConverted(_byConvertedCopy, full);
                    }
                    widened = true;
                }
            }
            if (widened && _unmatched is { Count: > 0 })
            {
                // Rematching runs only when a new photograph was learned and some groups remain
                // unmatched.
                MatchByName();
            }
        }

        /// <summary>
        /// The copies of the photographs the project names: the open photograph's own copy and
        /// what the backend made of it (<c>intake/&lt;name&gt;</c>, the repaired folders'
        /// mirrored copies, and the converted directory), wherever the name chain leads.
        /// </summary>
        public HashSet<string> CopiesOf(IEnumerable<string> named)
        {
            // Blank and relative names are dropped, and duplicates under the scan's comparer
            // removed.
            var paths = named.Where(IsFull).Distinct(_paths).ToList();
            // The names are learned first, so repair matching can already use them when the chains
            // are followed.
            Know(paths);
            var copies = new HashSet<string>(_paths);
            // One visited set across all names, so a shared chain is walked once and a cycle
            // cannot recurse forever.
            var followed = new HashSet<string>(_paths);
            foreach (var path in paths)
            {
                AddWithEveryCopyOf(copies, followed, path);
                // A converted or repaired name also brings in the photographs it was made from,
                // and through them their sibling copies. Example: naming converted\x.png brings in
                // intake\x.png and its cropped copy.
                foreach (var parent in ParentsOf(path))
                {
                    AddWithEveryCopyOf(copies, followed, parent);
                }
            }
            return copies;
        }

        /// <summary>
        /// The copies every project not being opened right now, every draft and the open
        /// wizard's own photographs name, or null when a project folder, record or
        /// draft could not be read (<see cref="Unreadable"/> says which).
        /// </summary>
        public HashSet<string>? InUse(IEnumerable<string> liveDraft, IReadOnlyCollection<string> except)
        {
            // Starts from the open wizard's names; the projects' and drafts' names are added to
            // this same list.
            List<string> named = new(liveDraft);
            List<string> folders;
            List<string> drafts;
            try
            {
                // Only immediate subfolders count as projects, and only draft files directly in
                // the root.
                folders = Directory.EnumerateDirectories(_projectsRoot).ToList();
                drafts = Directory.EnumerateFiles(_projectsRoot, DraftFilePattern).ToList();
            }
            catch (DirectoryNotFoundException)
            {
                folders = new();
                drafts = new();
            }
            catch (UnauthorizedAccessException)
            {
                // Without rights to list the root nothing can be ruled out, so the whole answer is
                // unknown.
                Unreadable = new UnreadableRecord(_projectsRoot, UnreadableReason.NotAllowed, UnreadableSet.ProjectsFolder);
                return null;
            }
            catch (IOException failure)
            {
                // Other IO failures are sorted by their HResult, as for single files.
                Unreadable = new UnreadableRecord(_projectsRoot, PhotographCopies.ReasonOf(failure), UnreadableSet.ProjectsFolder);
                return null;
            }
            foreach (var folder in folders)
            {
                // the place of the backend's own files, never a project (03 Inside's exclusion):
                // a subproject is not in this set either
                if (IsSharedFolder(folder) || except.Any(retired => OwnedPath.Same(retired, folder)))
                {
                    // The backend's own folders and the excluded projects are not read as
                    // projects.
                    continue;
                }
                // A project folder is read strictly; one unreadable record makes the whole answer
                // unknown.
                var unreadable = TryNamedBy(folder, named, UnreadableSet.AnotherLikeness);
                if (unreadable is not null)
                {
                    Unreadable = unreadable;
                    return null;
                }
            }
            foreach (var draft in drafts)
            {
                // Drafts are read leniently: a half-written draft still contributes the paths read
                // before its tear.
                var unread = TryCollect(draft, named, strict: false, out bool torn);
                if (unread is not null)
                {
                    // Only a draft that cannot be read at all stops the scan.
                    Unreadable = new UnreadableRecord(draft, unread.Value, UnreadableSet.Draft);
                    return null;
                }
                // a torn draft's file mentions are its names: half-written files are
                // continuously rewritten and stay live
                if (torn)
                {
                    // A torn draft also counts every shared file whose name appears anywhere in
                    // its text, since its remaining paths were cut off.
                    named.AddRange(MentionedIn(draft));
                }
            }
            // the copies of everything gathered
            return CopiesOf(named);
        }

        /// <summary>
        /// A draft file's mentions of the shared folders' own copies, read as
        /// plain text split at quotes and path separators, with \u-escapes read back first.
        /// </summary>
        private List<string> MentionedIn(string file)
        {
            string text;
            try
            {
                // Read whole as text; a failure names nothing rather than making the draft
                // unreadable.
                text = File.ReadAllText(file);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                return new List<string>();
            }
            // Unescaped first, then split at quotes and both separators; the words are compared
            // ignoring case.
            var words = new HashSet<string>(WithoutUnicodeEscapes(text).Split(new[] { '"', '\\', '/' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            // Matches by file name alone, across folders. Example: a torn draft containing "a.png"
            // keeps intake\a.png and any other shared file named a.png.
            return SharedFilesOnDisk.Where(copy => words.Contains(Path.GetFileName(copy))).ToList();
        }

        /// <summary>
        /// The same cached list SharedFilesOnDisk returns; callers must not change it.
        /// </summary>
        internal List<string> CopiesOnDisk() => SharedFilesOnDisk;

        private List<string> SharedFilesOnDisk
        {
            get
            {
                if (_sharedFiles is null)
                {
                    // Repair groups are read first, so the linked and unmatched lists exist.
                    EnsureRepairs();
                    List<string> files = new();
                    files.AddRange(IntakeFiles);
                    files.AddRange(CroppedFiles);
                    files.AddRange(Files(Path.Combine(_projectsRoot, "converted")));
                    files.AddRange(_sourceOf!.Keys);
                    // Unmatched repaired copies are included, so the sweep can reach them even
                    // without a known source.
                    files.AddRange(_unmatched!.SelectMany(group => group.Unmatched));
                    _sharedFiles = files;
                }
                return _sharedFiles;
            }
        }

        /// <summary>
        /// <paramref name="text"/> with its \u-escapes read back to the characters they stand
        /// for, so a path's characters survive the split the way the reader takes them apart.
        /// </summary>
        private static string WithoutUnicodeEscapes(string text)
        {
            if (!text.Contains("\\u", StringComparison.Ordinal))
            {
                return text;
            }
            var folded = new StringBuilder(text.Length);
            for (var index = 0; index < text.Length; index++)
            {
                if (text[index] == '\\' && index + 1 < text.Length && text[index + 1] == '\\')
                {
                    folded.Append('\\');
                    index++;
                }
                else if (text[index] == '\\' && index + 5 < text.Length && text[index + 1] == 'u'
                    && int.TryParse(text.AsSpan(index + 2, 4), System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture, out var code))
                {
                    folded.Append((char)code);
                    index += 5;
                }
                else
                {
                    // Anything else, including a backslash without a valid escape, is copied
                    // unchanged.
                    folded.Append(text[index]);
                }
            }
            return folded.ToString();
        }

        private void AddWithEveryCopyOf(HashSet<string> copies, HashSet<string> followed, string path)
        {
            // Each path is followed once per CopiesOf call, which also ends cycles.
            if (!followed.Add(OwnedPath.Full(path)))
            {
                return;
            }
            // Only shared copies are added; a named photograph outside the backend's folders is
            // followed but not returned.
            Add(copies, path);
            foreach (var copy in MadeFrom(path))
            {
                Add(copies, copy);
                // Recursion goes only through derived files that exist; a computed name not on
                // disk is added but not followed.
                if (DerivedOnDisk.Contains(copy))
                {
                    AddWithEveryCopyOf(copies, followed, copy);
                }
            }
        }

        /// <summary>
        /// What the backend makes of a photograph: its converted and its cropped copy, and the
        /// repaired copies made from it that no one names on their own.
        /// </summary>
        private IEnumerable<string> MadeFrom(string path)
        {
            // Both computed names are yielded whether or not the file exists; callers check
            // existence themselves.
            yield return OwnedPath.Full(BackendPhotographReader.CopyPathFor(_projectsRoot, path, _foldCase));
            yield return OwnedPath.Full(JobCropCopyService.CropPathFor(_projectsRoot, path, _foldCase));
            // Being an iterator, this reads the repair groups only when enumeration gets this far.
            EnsureRepairs();
            if (_madeFrom!.TryGetValue(OwnedPath.Full(path), out var made))
            {
                // A repaired copy named on its own is left out, so it is kept or released through
                // its own name.
                foreach (var copy in made.Where(copy => !_named.Contains(copy)))
                {
                    yield return copy;
                }
            }
        }

        /// <summary>The photographs a converted or repaired copy was made from.</summary>
        private List<string> ParentsOf(string path)
        {
            // A converted copy's parents come from the reverse index; a name no photograph
            // produces has none.
            if (Inside(path, "converted"))
            {
                if (!ByConvertedCopy.TryGetValue(OwnedPath.Full(path), out var photographs))
                {
                    return new List<string>();
                }
                return photographs;
            }
            if (Inside(path, "repaired"))
            {
                // A repaired copy's parent is its linked source; an unlinked copy has none.
                EnsureRepairs();
                if (!_sourceOf!.TryGetValue(OwnedPath.Full(path), out var source))
                {
                    return new List<string>();
                }
                // Each repaired copy has one source, so the list has a single entry.
                return [source];
            }
            // Intake and cropped files have no parents here.
            return new List<string>();
        }

        private Dictionary<string, List<string>> ByConvertedCopy
        {
            get
            {
                if (_byConvertedCopy is null)
                {
                    // Built on first use from intake files, cropped files and photographs known so
                    // far; Know adds later ones.
                    _byConvertedCopy = new Dictionary<string, List<string>>(_paths);
                    foreach (var photograph in IntakeFiles.Concat(CroppedFiles).Concat(_known))
                    {
                        // Photographs that yield the same converted name all end up under that
                        // name.
                        IndexConverted(_byConvertedCopy, photograph);
                    }
                }
                return _byConvertedCopy;
            }
        }

        private void IndexConverted(Dictionary<string, List<string>> index, string photograph)
        {
            // The converted name is computed with the scan's folding, the same way MadeFrom
            // computes it.
            var converted = OwnedPath.Full(BackendPhotographReader.CopyPathFor(_projectsRoot, photograph, _foldCase));
            if (!index.TryGetValue(converted, out var photographs))
            {
                photographs = new List<string>();
                index[converted] = photographs;
            }
            // The same photograph is not listed twice under one converted name.
            if (!photographs.Contains(photograph, _paths))
            {
                photographs.Add(photograph);
            }
        }

        /// <summary>
        /// Reads the repaired groups once: each repaired copy is linked to the photograph its
        /// group's sources record names, and the copies the record does not name are matched
        /// by name where that is unambiguous.
        /// </summary>
        private void EnsureRepairs()
        {
            // The repair groups are read once per scan; later calls return at once.
            if (_sourceOf is not null)
            {
                return;
            }
            _sourceOf = new Dictionary<string, string>(_paths);
            _madeFrom = new Dictionary<string, List<string>>(_paths);
            _unmatched = new();
            List<string> groups;
            try
            {
                var repaired = Path.Combine(_projectsRoot, "repaired");
                // A missing repaired folder gives no groups; the two catches below also turn
                // listing failures into none.
                groups = Directory.Exists(repaired) ? Directory.EnumerateDirectories(repaired).ToList() : new List<string>();
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                groups = new List<string>();
            }
            foreach (var group in groups)
            {
                var record = Path.Combine(group, "sources.json");
                // The group's record file is not one of its copies; hidden and .tmp files are also
                // left out.
                var files = Files(group).Where(file => !OwnedPath.Same(file, record)).ToList();
                // A group whose record cannot be read is treated as recording nothing, so all its
                // files go through name matching.
                var recorded = DatasetFixService.ReadSources(group) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<string> unmatched = new();
                foreach (var file in files)
                {
                    // A record entry linking to a fully qualified source links the copy directly.
                    if (recorded.TryGetValue(Path.GetFileName(file), out var source) && IsFull(source))
                    {
                        Link(file, source);
                    }
                    else
                    {
                        unmatched.Add(file);
                    }
                }
                // Only groups with leftovers are kept for matching.
                if (unmatched.Count > 0)
                {
                    _unmatched.Add((group, recorded, unmatched));
                }
            }
            // Tries to link the leftovers by name with what is known so far.
            MatchByName();
        }

        private void MatchByName()
        {
            // Nothing waits to be matched.
            if (_unmatched is not { Count: > 0 })
            {
                return;
            }
            if (!_stemsSeeded)
            {
                // Intake and cropped files become candidates once; known photographs entered the
                // index through Know.
                _stemsSeeded = true;
                foreach (var photograph in IntakeFiles.Concat(CroppedFiles))
                {
                    AddByStem(photograph);
                }
            }
            var repaired = Path.Combine(_projectsRoot, "repaired");
            // Iterates over a copy, since matched groups are removed during the loop.
            foreach (var group in _unmatched.ToList())
            {
                var matched = Match(group.Folder, group.Recorded, group.Unmatched, repaired);
                // Only a unique, complete assignment links a group; otherwise it stays for a later
                // retry.
                if (matched is not null)
                {
                    foreach (var (copy, source) in matched)
                    {
                        Link(copy, source);
                    }
                    _unmatched.Remove(group);
                }
            }
        }

        /// <summary>
        /// The one choice of photographs for a group's unnamed copies whose group folder name
        /// comes out as the group's own, or null when there is none, more than one, or too many
        /// to try.
        /// </summary>
        private List<(string Copy, string Source)>? Match(string folder, Dictionary<string, string> recorded, List<string> unmatched, string repaired)
        {
            // One candidate list per unmatched copy, in the same order.
            List<List<string>> offers = new(unmatched.Count);
            long combinations = 1;
            foreach (var copy in unmatched)
            {
                var candidates = CandidatesFor(copy);
                // The product of candidate counts is the number of combinations to try. A copy
                // with no candidate makes it zero, and more than 4096 ends the attempt. Example:
                // 2, 3 and 4 candidates give 24.
                combinations *= candidates.Count;
                if (combinations == 0 || combinations > MostSetsTried)
                {
                    return null;
                }
                offers.Add(candidates);
            }
            // The group folder's name, which a correct assignment must reproduce.
            var name = Path.GetFileName(folder);
            // Sources the record already names take part in the folder-name computation alongside
            // the tried choices.
            var known = recorded.Values.Where(IsFull).ToList();
            List<(string Copy, string Source)>? match = null;
            var picks = new int[offers.Count];
            int position;
            do
            {
                // The candidate each copy takes in this combination.
                var chosen = picks.Select((pick, i) => offers[i][pick]).ToList();
                // No photograph may be picked twice, and the group folder name computed from the
                // recorded and picked sources must equal this folder's name, ignoring case.
                if (chosen.Distinct(_paths).Count() == chosen.Count
                    && string.Equals(Path.GetFileName(DatasetFixService.GroupOutDir(repaired, known.Concat(chosen), _foldCase, null)), name, StringComparison.OrdinalIgnoreCase))
                {
                    // A second fitting combination makes the match ambiguous, so none is made.
                    if (match is not null)
                    {
                        return null;
                    }
                    match = unmatched.Select((copy, i) => (copy, chosen[i])).ToList();
                }
                // the next combination, counting the picks up like an odometer
                for (position = 0; position < picks.Length && ++picks[position] == offers[position].Count; position++)
                {
                    picks[position] = 0;
                }
            }
            while (position != picks.Length);
            // Null when no combination fitted.
            return match;
        }

        private List<string> CandidatesFor(string copy)
        {
            // Candidates are photographs with the same stem. When the stem ends in "__" followed
            // by 8 lowercase hex digits, photographs with the stem minus that suffix also count.
            // Example: photo__0a1b2c3d.png also matches photo.
            var stem = Path.GetFileNameWithoutExtension(copy);
            List<string> candidates = new();
            if (_byStem.TryGetValue(stem, out var same))
            {
                candidates.AddRange(same);
            }
            var unprepared = WithoutPrepSuffix(stem);
            if (unprepared is not null && _byStem.TryGetValue(unprepared, out var prepared))
            {
                candidates.AddRange(prepared);
            }
            // Duplicates are removed under the scan's comparer, so one photograph indexed in two
            // spellings counts once only when the comparer folds case.
            return candidates.Distinct(_paths).ToList();
        }

        /// <summary>A stem without its <c>__&lt;8 lowercase hex digits&gt;</c> suffix, or null when it has none.</summary>
        private static string? WithoutPrepSuffix(string stem) =>
            stem.Length > 10 && stem[^10..^8] == "__" && stem[^8..].All(char.IsAsciiHexDigitLower)
                ? stem[..^10]
                : null;

        private void AddByStem(string path)
        {
            // The stem is taken without extension, so a.png and a.jpg share an entry.
            var stem = Path.GetFileNameWithoutExtension(path);
            if (!_byStem.TryGetValue(stem, out var paths))
            {
                paths = new HashSet<string>(_paths);
                _byStem[stem] = paths;
            }
            paths.Add(path);
        }

        private void Link(string copy, string source)
        {
            // Both sides are normalised, so later lookups with OwnedPath.Full keys find them.
            var fullCopy = OwnedPath.Full(copy);
            var fullSource = OwnedPath.Full(source);
            _sourceOf![fullCopy] = fullSource;
            if (!_madeFrom!.TryGetValue(fullSource, out var made))
            {
                made = new List<string>();
                _madeFrom[fullSource] = made;
            }
            // Linking the same copy again does not duplicate it.
            if (!made.Contains(fullCopy, _paths))
            {
                made.Add(fullCopy);
            }
            // An already built derived set is updated too, so chain following sees the new link.
            _derivedOnDisk?.Add(fullCopy);
        }

        private void Add(HashSet<string> copies, string path)
        {
            // Only paths inside the backend's folders are ever returned as copies.
            if (PhotographCopies.IsSharedCopy(_projectsRoot, path))
            {
                copies.Add(OwnedPath.Full(path));
            }
        }

        /// <summary>
        /// Converted and repaired files are copies of photographs, never photographs in their own
        /// right.
        /// </summary>
        private bool IsDerived(string path) => Inside(path, "converted") || Inside(path, "repaired");

        private bool Inside(string path, string folder)
        {
            try
            {
                // A malformed path is inside nothing.
                return OwnedPath.IsInside(path, Path.Combine(_projectsRoot, folder));
            }
            catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>
        /// Exact match against the four backend folders, so a project folder is never one of them.
        /// </summary>
        private bool IsSharedFolder(string folder) =>
            PhotographCopies.Folders.Any(name => OwnedPath.Same(folder, Path.Combine(_projectsRoot, name)));

        private static bool IsFull(string path)
        {
            // Relative paths are refused here, before OwnedPath.Full could resolve them against
            // the working directory.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            {
                return false;
            }
            try
            {
                // A path OwnedPath.Full rejects is also not counted.
                OwnedPath.Full(path);
                return true;
            }
            catch (Exception failure) when (failure is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }

        /// <summary>A folder's files, full paths, leaving out hidden and temporary ones.</summary>
        private static List<string> Files(string folder)
        {
            try
            {
                // Hidden names (leading dot) and .tmp files are left out, and paths normalised; an
                // unlistable folder gives an empty list.
                return Directory.Exists(folder)
                    ? Directory.EnumerateFiles(folder)
                        .Where(file => !Path.GetFileName(file).StartsWith('.') && !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        .Select(OwnedPath.Full)
                        .ToList()
                    : new List<string>();
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                return new List<string>();
            }
        }
    }
}
