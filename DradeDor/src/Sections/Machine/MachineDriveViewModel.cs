/*
 * Turns one drive reading into bindable text, a gauge and a status for the screen and for speech.
 * Read is the single entry point. It sets the paths, the install caption and the mark sentence. It
 * then fills either the free-space figure, gauge, status and tip, or their empty forms when free
 * space is unknown. The gauge's full width is twice the comfortable free space, so Read, MarksSaid
 * and GaugeLines all give zero or nothing once that scale is zero or less. Needs builds the tip's
 * space sentence, and it also fills the tip before any Read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DradeDor.Onboarding;
using DradeDor.Onboarding.Acquisition;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Sections.Machine;

/// <summary>
/// One drive for the Your work screen: its free space, a gauge against the
/// space needed, a status word and a tip.
/// </summary>
public sealed class MachineDriveViewModel : ObservableObject
{
    /// <summary>
    /// Shows a dash until Read finds a free-space figure, and Read puts the dash back when free
    /// space is unknown.
    /// </summary>
    private string _figure = "—";
    private string _path;
    private string _fullPath;
    private string _markerCaption;
    private string _markSentence;

    /// <summary>
    /// An empty gauge at zero fill until the first Read.
    /// </summary>
    private MachineGauge _gauge = new(0, [], 1);
    private MachineStatus _status = MachineStatus.None;
    /// <summary>
    /// Starts with the whole model set's needs so the tip has words before any drive is read.
    /// </summary>
    private SetupTip _tip = new("Your work", [], Needs(DriveSpaceLines.WholeModelSet));

    public string Figure
    {
        get => _figure;
        private set => SetProperty(ref _figure, value);
    }

    public string Path
    {
        get => _path;
        private set => SetProperty(ref _path, value);
    }

    public string FullPath
    {
        get => _fullPath;
        private set => SetProperty(ref _fullPath, value);
    }

    /// <summary>The caption for an install that is arriving on this drive.
    /// Empty when nothing comes.</summary>
    public string MarkerCaption
    {
        get => _markerCaption;
        private set
        {
            // HasMarkerCaption is computed from this caption, so its change is raised only when
            // the caption really changes.
            if (SetProperty(ref _markerCaption, value))
                OnPropertyChanged(nameof(HasMarkerCaption));
        }
    }

    public bool HasMarkerCaption => !string.IsNullOrEmpty(MarkerCaption);

    /// <summary>
    /// What the marks on the drive's gauge stand for, in a sentence. <see
    /// langword="null"/> when there is nothing to mark.
    /// </summary>
    public string MarkSentence
    {
        get => _markSentence;
        private set => SetProperty(ref _markSentence, value);
    }

    public MachineGauge Gauge
    {
        get => _gauge;
        private set => SetProperty(ref _gauge, value);
    }

    public MachineStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public SetupTip Tip
    {
        get => _tip;
        private set
        {
            // SpokenHelp is built from the tip, so it is announced again whenever a different tip
            // is set.
            if (SetProperty(ref _tip, value))
                OnPropertyChanged(nameof(SpokenHelp));
        }
    }

    /// <summary>
    /// The hint, in one string for speech: heading, lines, then the tip's
    /// quiet sentence, skipping the empty parts.
    /// </summary>
    public string SpokenHelp => string.Join(" ",
        new[] { Tip.Heading }.Concat(Tip.Lines).Append(Tip.Quiet)
            .Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>One line naming the drive for speech: the screen, the free figure, the caption, the path and the status.</summary>
    public string SpokenName => string.Join(", ",
        new[] { "Your work", Figure, MarkerCaption, FullPath, Status.Word }
            .Where(part => !string.IsNullOrEmpty(part)));

    /// <summary>
    /// Fills the drive's readings from a disk reading, set against the space
    /// the drive needs (<paramref name="lines"/>, the whole model set when
    /// none is given) and the size of an arriving install (<paramref
    /// name="comesBytes"/>).
    /// </summary>
    /// <remarks>
    /// <paramref name="spokenInstall"/> is the install's size as the tip says it.
    /// <paramref name="trainsHere"/> is whether this drive is where the install goes.
    /// </remarks>
    internal void Read(
        WorkDriveReading reading,
        DriveSpaceLines? lines = null,
        long comesBytes = 0,
        string spokenInstall = null,
        bool trainsHere = true)
    {
        ArgumentNullException.ThrowIfNull(reading);
        // With no lines given, the drive is judged against the whole model set.
        DriveSpaceLines driveLines = lines ?? DriveSpaceLines.WholeModelSet;

        FullPath = reading.Path;
        Path = PathDisplay.Compact(reading.Path);
        // A caption appears only when an install is coming. Otherwise it is null, which turns
        // HasMarkerCaption false.
        MarkerCaption = comesBytes > 0 ? MachineCopy.DriveInstallCaption(trainsHere) : null;
        MarkSentence = MarksSaid(driveLines, comesBytes, trainsHere);

        if (reading.FreeBytes is { } freeBytes)
        {
            // The full scale is twice the comfortable free space, worked in double. For example,
            // with 50 GB comfortable the scale is 100 GB, and 30 GB free gives 30. A scale of zero
            // or less pins the gauge at zero instead of dividing by it.
            double comfortableBytes = 2.0 * driveLines.ComfortableFreeBytes;
            Figure = DiskSpace.DescribeFree(freeBytes);
            Gauge = new MachineGauge(
                comfortableBytes <= 0 ? 0 : 100.0 * freeBytes / comfortableBytes,
                GaugeLines(driveLines, comesBytes),
                1);
            // A shortage wins over everything. Below the minimum is an error and below comfortable
            // is a warning. Only a drive with enough room shows the waiting mark for an arriving
            // install; otherwise it is Ready.
            Status = freeBytes < driveLines.MinimumFreeBytes
                ? new MachineStatus("Too small", MachineStatusMark.Error)
                : freeBytes < driveLines.ComfortableFreeBytes
                    ? new MachineStatus("Tight", MachineStatusMark.Warn)
                    : comesBytes > 0
                        ? new MachineStatus("Not installed yet", MachineStatusMark.Waiting)
                        : new MachineStatus("Ready", MachineStatusMark.Good);

            Tip = new SetupTip(
                reading.Path,
                [MachineCopy.DriveFree(Figure)],
                Needs(driveLines, comesBytes, spokenInstall, trainsHere));
        }
        else
        {
            // Free space unknown: the gauge keeps its marks at zero fill, and the tip keeps its
            // space sentence but gets no free-space line.
            Figure = "—";
            Gauge = new MachineGauge(0, GaugeLines(driveLines, comesBytes), 1);
            Status = MachineStatus.None;

            Tip = new SetupTip(reading.Path, [], Needs(driveLines, comesBytes, spokenInstall, trainsHere));
        }

        // SpokenName depends on the figure, caption, path and status, whose setters don't announce
        // it, so it is raised once after they are all set.
        OnPropertyChanged(nameof(SpokenName));
    }

    /// <summary>
    /// The space the drive needs, as the tip says it: the minimum and the
    /// comfortable size, or, when an install arrives whose size differs from
    /// the minimum, what the install needs and the room beyond it.
    /// </summary>
    /// <param name="lines">The space the drive needs.</param>
    /// <param name="comesBytes">The install's bytes, else 0.</param>
    /// <param name="spokenInstall">The install's size as the tip says it, or
    /// <see langword="null"/>.</param>
    /// <param name="trainsHere">Whether this drive is where the install goes.</param>
    internal static string Needs(
        DriveSpaceLines lines,
        long comesBytes = 0,
        string spokenInstall = null,
        bool trainsHere = true)
    {
        // Sizes are compared as the text ByteSize.About gives, so two sizes that print alike count
        // as the same.
        string minimum = ByteSize.About(lines.MinimumFreeBytes);
        string comfortable = ByteSize.About(lines.ComfortableFreeBytes);
        // The longer wording needs an arriving install, a spoken size, and an install size that
        // prints differently from the minimum. Otherwise the plain minimum-and-comfortable
        // sentence is used.
        if (comesBytes > 0
            && !string.IsNullOrWhiteSpace(spokenInstall)
            && !string.Equals(ByteSize.About(comesBytes), minimum, StringComparison.Ordinal))
        {
            // The comfortable size is spoken only when there is a comfortable line that prints
            // differently from the minimum. Otherwise null leaves it out of both sentences.
            bool saysComfortable = lines.HasComfortableLine
                && !string.Equals(minimum, comfortable, StringComparison.Ordinal);
            return MachineCopy.Sentences(
                MachineCopy.DriveComesAndNeeds(
                    spokenInstall,
                    minimum,
                    saysComfortable ? comfortable : null,
                    MachineCopy.RoomBeyondInstall(comesBytes, lines.MinimumFreeBytes, trainsHere)),
                saysComfortable ? MachineCopy.RoomInAll(comesBytes, lines.ComfortableFreeBytes, trainsHere) : null);
        }

        return MachineCopy.DriveNeeds(minimum, comfortable);
    }

    /// <summary>
    /// The sentence for the gauge's marks: the install's size when one
    /// comes, else the minimum and, where it differs, the comfortable size.
    /// </summary>
    private static string MarksSaid(DriveSpaceLines lines, long comesBytes, bool trainsHere)
    {
        // Uses the same empty-scale test as GaugeLines, so there is no sentence for a gauge that
        // has no marks.
        if (2.0 * lines.ComfortableFreeBytes <= 0)
        {
            return null;
        }

        // An arriving install's size replaces the minimum and comfortable marks, matching
        // GaugeLines.
        if (comesBytes > 0)
        {
            return MachineCopy.DriveInstallSentence(ByteSize.About(comesBytes), trainsHere);
        }

        string minimum = ByteSize.About(lines.MinimumFreeBytes);
        string comfortable = ByteSize.About(lines.ComfortableFreeBytes);
        return !lines.HasComfortableLine || string.Equals(minimum, comfortable, StringComparison.Ordinal)
            ? MachineCopy.DriveBeginSentence(minimum)
            : MachineCopy.DriveMarksSentence(minimum, comfortable);
    }

    /// <summary>
    /// Places the gauge's marks as fractions of the full scale. Because the scale is twice the
    /// comfortable space, the comfortable line always falls at 0.5, and a 20 GB minimum against 50
    /// GB comfortable falls at 0.2.
    /// </summary>
    private static List<MachineGaugeLine> GaugeLines(
        DriveSpaceLines lines, long comesBytes)
    {
        double comfortableBytes = 2.0 * lines.ComfortableFreeBytes;
        if (comfortableBytes <= 0)
        {
            return [];
        }

        // An install's own mark, sized to its bytes rather than the model set's.
        if (comesBytes > 0)
        {
            return
            [
                new(comesBytes / comfortableBytes, ByteSize.About(comesBytes), null),
            ];
        }

        List<MachineGaugeLine> gaugeLines =
        [
            new(lines.MinimumFreeBytes / comfortableBytes, ByteSize.About(lines.MinimumFreeBytes), null),
        ];
        // The minimum line is always present; the comfortable line is added only when the lines
        // have one.
        if (lines.HasComfortableLine)
        {
            gaugeLines.Add(new(lines.ComfortableFreeBytes / comfortableBytes, ByteSize.About(lines.ComfortableFreeBytes), null));
        }

        return gaugeLines;
    }
}
