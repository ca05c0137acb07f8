/*
 * Builds the whole-computer card from the shared host device. Read takes a status worked out by
 * the caller and an optional card. It then rebuilds the card row, the processor row and the tip
 * from the host's current texts. A dash in those texts stands for an unknown value: Known makes an
 * unknown processor row vanish, and Enough passes an unknown verdict on as null. Setters raise the
 * dependent Has and spoken properties whenever their own value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DradeDor.Onboarding;

namespace DradeDor.Sections.Machine;

/// <summary>
/// The whole computer on Your work: one verdict and two rows, the card
/// when one is on the tile, then the processor, with a tip on the
/// processor and memory.
/// </summary>
public sealed class MachineHostViewModel : ObservableObject
{
    private MachineReading _cardRow;
    private MachineReading _processorRow;

    private MachineStatus _status = MachineStatus.None;
    private SetupTip _tip = new("This computer", [], null);

    /// <summary>
    /// Creates this view of the host's rows over the shared host device.
    /// </summary>
    /// <param name="host">The host device whose name and processor the rows read.</param>
    public MachineHostViewModel(MachineDeviceViewModel host)
    {
        // Host stays fixed for the view's life, and every Read takes its current texts.
        ArgumentNullException.ThrowIfNull(host);
        Host = host;
    }

    public MachineDeviceViewModel Host { get; }

    public MachineStatus Status
    {
        get => _status;
        private set
        {
            if (SetProperty(ref _status, value))
            {
                // SpokenName reads the status word, so it is announced with each new status.
                OnPropertyChanged(nameof(SpokenName));
            }
        }
    }

    public MachineReading CardRow
    {
        get => _cardRow;
        private set
        {
            if (SetProperty(ref _cardRow, value))
            {
                OnPropertyChanged(nameof(HasCardRow));
            }
        }
    }

    public bool HasCardRow => _cardRow is not null;

    public MachineReading ProcessorRow
    {
        get => _processorRow;
        private set
        {
            if (SetProperty(ref _processorRow, value))
            {
                OnPropertyChanged(nameof(HasProcessorRow));
            }
        }
    }

    public bool HasProcessorRow => _processorRow is not null;

    public SetupTip Tip
    {
        get => _tip;
        private set
        {
            if (SetProperty(ref _tip, value))
            {
                OnPropertyChanged(nameof(SpokenHelp));
            }
        }
    }

    /// <summary>
    /// The hint, in one string for speech: heading, lines, then the tip's
    /// quiet sentence, skipping the empty parts.
    /// </summary>
    public string SpokenHelp => string.Join(" ",
        new[] { Tip.Heading }.Concat(Tip.Lines).Append(Tip.Quiet)
            .Where(part => !string.IsNullOrEmpty(part)));

    public string SpokenName => string.Join(", ",
        new[] { "This computer", Status.Word }
            .Where(part => !string.IsNullOrEmpty(part)));

    internal void Read(MachineStatus status, MachineDeviceViewModel cardOnTheTile)
    {
        Status = status;
        // No card means no row, which turns HasCardRow false. A card row copies the card's name,
        // load figure and gauge as they stand at this Read.
        CardRow = cardOnTheTile is null
            ? null
            : new MachineReading(
                cardOnTheTile.Name,
                cardOnTheTile.Load.Figure,
                cardOnTheTile.Load.Gauge);
        // The processor row appears only when the processor name is known, meaning it is neither
        // blank nor a dash.
        ProcessorRow = Known(Host.ProcessorNameText)
            ? new MachineReading(
                Host.Processor.Label, Host.ProcessorNameText, Host.Processor.Gauge)
            : null;

        // There are at most two tip lines, processor then memory, and each is left out when
        // MachineCopy gives nothing for it.
        List<string> lines = new(2);
        if (MachineCopy.Processor(Host.ProcessorNameText, Host.LogicalProcessorCountText) is { } processor)
        {
            lines.Add(processor);
        }

        if (MachineCopy.Memory(Host.TotalSystemMemoryText, Host.MemorySpeedText) is { } memory)
        {
            lines.Add(memory);
        }

        Tip = new SetupTip(
            "This computer",
            lines,
            MachineCopy.ForCalletec(Enough(Host.ProcessorSufficiencyText), Enough(Host.MemorySufficiencyText)));
    }

    /// <summary>
    /// A three-way verdict: a dash is unknown (null), exactly "Enough" is true, and any other text,
    /// null or empty included, is false.
    /// </summary>
    private static bool? Enough(string mark) =>
        string.Equals(mark, "—", StringComparison.Ordinal)
            ? null
            : string.Equals(mark, "Enough", StringComparison.Ordinal);

    private static bool Known(string value) =>
        !string.IsNullOrWhiteSpace(value) && !string.Equals(value, "—", StringComparison.Ordinal);
}
