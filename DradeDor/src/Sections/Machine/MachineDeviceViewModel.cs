/*
 * Presents one graphics card as a bindable view model, including the host's own card and its
 * processor and memory. Samples arrive through Apply and feed six MachineSeries histories, then
 * Show and ReadTiles turn those series into MachineReading tiles, throttling texts and the hover
 * tip. Identify or IdentifyLocalAdapter names the card. The local adapter's GpuInfo is held so
 * that its total memory outranks any total a sample reports. JudgeAgainst and DescribeHost judge
 * the card and host against the selected model profile, while Silence, the two age-out methods and
 * RefreshFreshness record when the stream has gone quiet. Nearly every change ends in ComposeTip,
 * so the tip is rebuilt eagerly rather than when it is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using DradeDor.Onboarding;
using Calletec.Core.Training;
using Calletec.Infrastructure.Hardware;

namespace DradeDor.Sections.Machine
{
    /// <summary>
    /// What one card is doing: its readings as lines and tiles, its stated facts, and whether
    /// its stream has stopped, so a stale figure is never shown as current.
    /// </summary>
    public sealed class MachineDeviceViewModel : ObservableObject
    {
        /// <summary>
        /// Every series already exists when this body runs, because property initializers run
        /// first, so the lists and tiles below can be built from them.
        /// </summary>
        public MachineDeviceViewModel(string id, string name, bool isLocal, string detail = "")
        {
            // The id and name must be non-blank. The detail may be empty but not null, and a blank
            // detail only keeps the worker line out of the tip.
            ArgumentException.ThrowIfNullOrWhiteSpace(id);
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            ArgumentNullException.ThrowIfNull(detail);
            Id = id;
            _name = name;
            IsLocal = isLocal;
            _detail = detail;
            // Series and CardSeries hold the same series instances, so clearing Series in
            // ClearHistories also clears the card's four lines.
            Series = new List<MachineSeries> { GpuSeries, PowerSeries, VramSeries, TemperatureSeries, CpuSeries, RamSeries };
            CardSeries = new List<MachineSeries> { GpuSeries, PowerSeries, VramSeries, TemperatureSeries };
            // Tiles are built before any sample arrives, so the view has a reading from the first
            // moment. Load alone is relabelled from its series' own label, as ReadTiles does
            // later.
            _video = Reading(VramSeries);
            _heat = Reading(TemperatureSeries);
            _power = Reading(PowerSeries);
            _load = Reading(GpuSeries, label: "Load");
            _processor = Reading(CpuSeries);
            _memory = Reading(RamSeries);
            // ComposeTip must stay after the list assignments: it reads HasAnyHistory, which walks
            // Series.
            ComposeTip();
        }

        /// <summary>
        /// This stays fixed for the row's life. Retitle changes Name but never Id.
        /// </summary>
        public string Id { get; }

        public string Name
        {
            get => _name;
            // SpokenName embeds Name, so it is raised only when SetProperty reports a real change.
            private set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(SpokenName)); }
        }

        /// <summary>
        /// Many branches below depend on this: only a local row shows host sheets, card facts in
        /// its tip, the not-working notice and the too-small judgement.
        /// </summary>
        public bool IsLocal { get; }

        /// <summary>
        /// This reaches the tip as the worker line, and only for rows that are not local.
        /// </summary>
        private string _detail;
        public string Detail
        {
            get => _detail;
            private set => SetProperty(ref _detail, value);
        }

        /// <summary>
        /// This reads '—' until Identify or IdentifyLocalAdapter runs.
        /// </summary>
        private string _model = "—";

        /// <summary>
        /// The name the driver reports, in its own words.
        /// </summary>
        public string Model
        {
            get => _model;
            private set => SetProperty(ref _model, value);
        }

        /// <summary>
        /// What this card holds, said where its name is said; null while no total is known.
        /// </summary>
        public string? MemoryLine
        {
            get
            {
                // TotalVideoMb takes the adapter's total when it is positive, otherwise the last
                // positive total a sample reported. When neither exists the line is null, and
                // SpokenName and HasMemoryLine read that as nothing to mention.
                if (TotalVideoMb is not { } megabytes)
                {
                    return null;
                }
                return MachineCopy.AdapterMemory(megabytes);
            }
        }

        /// <summary>
        /// This is derived from MemoryLine, so AnnounceMemory raises both together.
        /// </summary>
        public bool HasMemoryLine => MemoryLine is not null;

        /// <summary>Show the graphics card line only when it has something worth saying.</summary>
        public bool ShowsLoadLine => GpuSeries.HasNonZeroHistory;

        /// <summary>
        /// The card's ceiling, the total the Video memory reading is a share of: the adapter's own
        /// total when one is held, otherwise the last total a sample reported.
        /// </summary>
        public int? TotalVideoMb => _adapter is { TotalMb: > 0 } adapter ? adapter.TotalMb : _readTotalVramMb;

        /// <summary>
        /// The driver version the card is running, in the driver's own words, "—" when unknown.
        /// </summary>
        public string DriverVersionText
        {
            get => _driverVersionText;
            private set => SetProperty(ref _driverVersionText, value);
        }

        /// <summary>
        /// The compute capability, the number the driver reports as 8.6 for an Ampere 30-series
        /// card, for example, which is the compute generation rather than the product name.
        /// </summary>
        public string ComputeCapabilityText
        {
            get => _computeCapabilityText;
            private set => SetProperty(ref _computeCapabilityText, value);
        }

        /// <summary>
        /// The total graphics memory, the card's ceiling as the driver reports it, in gigabytes to
        /// one decimal place, such as "24.0 GB".
        /// </summary>
        public string TotalVideoMemoryText
        {
            get => _totalVideoMemoryText;
            private set => SetProperty(ref _totalVideoMemoryText, value);
        }

        /// <summary>
        /// The card's bus address in colon notation, with a zero domain left out.
        /// </summary>
        public string PciBusText
        {
            get => _pciBusText;
            private set => SetProperty(ref _pciBusText, value);
        }

        /// <summary>
        /// The six lines, in the order a person would look for them: the card's own four, then
        /// the processor and memory.
        /// </summary>
        public IReadOnlyList<MachineSeries> Series { get; }

        /// <summary>
        /// The reads a card has of its own, the four lines the card's placard is laid out around.
        /// </summary>
        public IReadOnlyList<MachineSeries> CardSeries { get; }

        /// <summary>
        /// Power, video memory and memory are fed shares clamped to 0 to 100. Load and processor
        /// get the sample's percentages as reported. Temperature gets raw degrees, which is why its
        /// unit is the only one that is not a percent.
        /// </summary>
        public MachineSeries GpuSeries { get; } = new("Graphics card", "%");

        public MachineSeries PowerSeries { get; } = new("Power", "%");

        public MachineSeries VramSeries { get; } = new("Video memory", "%");

        public MachineSeries TemperatureSeries { get; } = new("Temperature", " C");

        public MachineSeries CpuSeries { get; } = new("Processor", "%");

        public MachineSeries RamSeries { get; } = new("Memory", "%");

        /// <summary>
        /// ReadTiles assigns a fresh MachineReading here after every sample, profile judgement or
        /// shortfall toggle.
        /// </summary>
        private MachineReading _video;

        /// <summary>
        /// Memory in use, the room there is to work in; gauged against the ceiling.
        /// </summary>
        public MachineReading Video
        {
            get => _video;
            private set => SetProperty(ref _video, value);
        }

        private MachineReading _heat;

        /// <summary>
        /// Read by the card itself rather than measured; worded as the reading it was.
        /// </summary>
        public MachineReading Heat
        {
            get => _heat;
            private set => SetProperty(ref _heat, value);
        }

        /// <summary>
        /// Its share is the draw over the power limit, so a card drawing its whole limit reads
        /// full.
        /// </summary>
        private MachineReading _power;

        /// <summary>
        /// A watt is not a fraction of the whole; the whole is the cap, which is the only honest
        /// denominator there is.
        /// </summary>
        public MachineReading Power
        {
            get => _power;
            private set => SetProperty(ref _power, value);
        }

        /// <summary>
        /// This is built with the label 'Load' instead of the series label 'Graphics card', both in
        /// the constructor and in ReadTiles.
        /// </summary>
        private MachineReading _load;

        /// <summary>
        /// The part that does the work. Busy at 100% is fine: the trainer pins it on purpose,
        /// which is the whole point of having a trainer.
        /// </summary>
        public MachineReading Load
        {
            get => _load;
            private set => SetProperty(ref _load, value);
        }

        private MachineReading _processor;
        public MachineReading Processor
        {
            get => _processor;
            private set => SetProperty(ref _processor, value);
        }

        private MachineReading _memory;

        /// <summary>
        /// The whole machine's room, not the program's share of it.
        /// </summary>
        public MachineReading Memory
        {
            get => _memory;
            private set => SetProperty(ref _memory, value);
        }

        /// <summary>
        /// This is set from outside through the internal setter, and its Word is joined into
        /// SpokenName.
        /// </summary>
        private MachineStatus _status = MachineStatus.None;

        public MachineStatus Status
        {
            get => _status;
            // SpokenName is raised only on a real change, since Status.Word is part of it.
            internal set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(SpokenName)); }
        }

        /// <summary>
        /// Both read '—' until the first Show sets them from the sample's throttling flags.
        /// </summary>
        private string _heatText = "—";
        private string _powerCapText = "—";

        /// <summary>
        /// All four stay '—' until a naming call, and go back to '—' for any fact a later card
        /// leaves unreported.
        /// </summary>
        private string _driverVersionText = "—";
        private string _computeCapabilityText = "—";
        private string _totalVideoMemoryText = "—";
        private string _pciBusText = "—";

        /// <summary>
        /// Whether the reading has stopped. Stale data presented as current is the failure mode
        /// this page exists to prevent; a person trusts a slow instrument and does not trust one
        /// that merely stops.
        /// </summary>
        private bool _hasStopped;
        public bool HasStopped
        {
            get => _hasStopped;
            private set
            {
                // The four dependants are all derived from _hasStopped, so they are raised only
                // when it flips. Setting the same value twice notifies nothing.
                if (SetProperty(ref _hasStopped, value))
                {
                    OnPropertyChanged(nameof(IsReading));
                    OnPropertyChanged(nameof(IsSpent));
                    OnPropertyChanged(nameof(StoppedReading));
                    OnPropertyChanged(nameof(DetailChartBrushKey));
                }
            }
        }

        /// <summary>
        /// The detail chart's line colour, a token key rather than a brush: Accent while the
        /// stream is live, the faint ink once it has stopped.
        /// </summary>
        public const string LiveDetailBrushKey = "Brush.Accent";
        public const string StoppedBrushKey = "Brush.Ink.Faint";
        /// <summary>
        /// This flips with HasStopped, whose setter raises it.
        /// </summary>
        public string DetailChartBrushKey => _hasStopped ? StoppedBrushKey : LiveDetailBrushKey;

        /// <summary>
        /// IsReading and IsSpent are exact opposites, and both are raised by the HasStopped setter.
        /// </summary>
        public bool IsReading => !_hasStopped;

        public bool IsSpent => _hasStopped;

        /// <summary>
        /// This is null while the row is live. When the row stops before any sample has arrived,
        /// _lastRead is null and the default DateTimeOffset is passed instead.
        /// </summary>
        public string? StoppedReading => _hasStopped ? MachineCopy.StreamStopped(_lastRead ?? default) : null;

        /// <summary>
        /// When the stream last spoke about this card; null before its first sample arrives.
        /// </summary>
        private DateTimeOffset? _lastRead;
        /// <summary>
        /// Apply writes the field directly rather than through SetProperty, so it raises LastRead
        /// by hand.
        /// </summary>
        public DateTimeOffset? LastRead => _lastRead;

        /// <summary>
        /// The newest reading this card sent, kept so it can be shown again after the histories
        /// are cleared.
        /// </summary>
        private SystemTelemetrySample? _lastSample;
        /// <summary>
        /// Every Apply sets this and nothing here clears it. AgeOutUtilIdle can therefore redraw
        /// the tiles from it after wiping the histories.
        /// </summary>
        internal SystemTelemetrySample? LastSample => _lastSample;

        /// <summary>
        /// The adapter card this row is, held beyond naming so its total and utilisation can be
        /// judged later.
        /// </summary>
        private GpuInfo? _adapter;
        /// <summary>
        /// Identify clears this and IdentifyLocalAdapter sets it. While it is held, KeepTotal
        /// ignores sample totals, and TotalVideoMb, JudgeAgainst and TooSmallVideo use its TotalMb.
        /// </summary>
        internal GpuInfo? Adapter => _adapter;

        /// <summary>
        /// The moment this card first read idle in the current idle stretch; null whenever it is busy.
        /// </summary>
        private DateTimeOffset? _utilIdleSince;
        /// <summary>
        /// This field changes only through NoteUtilIdle, ResetUtilIdleWatch, Silence and the two
        /// age-out methods. Callers read it through UtilIdleSince.
        /// </summary>
        internal DateTimeOffset? UtilIdleSince => _utilIdleSince;

        /// <summary>
        /// Seconds since <see cref="LastRead"/> as of the last refresh; null before its first
        /// sample arrives and once the reading stops.
        /// </summary>
        private int? _freshnessSeconds;
        public int? FreshnessSeconds
        {
            get => _freshnessSeconds;
            private set => SetProperty(ref _freshnessSeconds, value);
        }

        /// <summary>
        /// The freshness footer for this card, set while its reading is current and absent once
        /// it stops.
        /// </summary>
        private string? _freshnessReading;
        public string? FreshnessReading
        {
            get => _freshnessReading;
            private set => SetProperty(ref _freshnessReading, value);
        }

        /// <summary>
        /// This is true when any of the six series holds history. It has no field, so Show raises
        /// it after each update.
        /// </summary>
        public bool HasAnyHistory => Series.Any(s => s.HasHistory);

        private bool _carriesTheRun;

        /// <summary>
        /// Whether this is the machine the Training page says its work is on, the only card whose
        /// reads can be called evidence about the queue.
        /// </summary>
        public bool CarriesTheRun
        {
            get => _carriesTheRun;
            internal set
            {
                // ShowsNotWorkingNotice depends on this, so a change raises it too.
                if (SetProperty(ref _carriesTheRun, value))
                {
                    OnPropertyChanged(nameof(ShowsNotWorkingNotice));
                }
            }
        }

        /// <summary>
        /// Whether the page's notice says this machine is not doing the work: a local card that
        /// does not carry the run while Training says the work is elsewhere.
        /// </summary>
        public bool ShowsNotWorkingNotice => IsLocal && !_carriesTheRun && ShowsWorkElsewhere;

        private bool _showsWorkElsewhere;

        /// <summary>
        /// Whether Training wants this page to say the machine is not working.
        /// </summary>
        internal bool ShowsWorkElsewhere
        {
            get => _showsWorkElsewhere;
            // The notice depends on this as well, so a change raises it.
            set { if (SetProperty(ref _showsWorkElsewhere, value)) OnPropertyChanged(nameof(ShowsNotWorkingNotice)); }
        }

        /// <summary>
        /// The last total a sample reported while no adapter is held; replaced whenever a sample
        /// reports a different positive total.
        /// </summary>
        private int? _readTotalVramMb;

        public void Apply(SystemTelemetrySample sample, DateTimeOffset at)
        {
            ArgumentNullException.ThrowIfNull(sample);
            // _lastRead is set before HasStopped goes false, because that setter raises
            // StoppedReading, which reads it.
            _lastRead = at;
            _lastSample = sample;
            // A sample after a stop revives the row. This must come before RefreshFreshness, which
            // blanks freshness on a stopped row.
            HasStopped = false;
            OnPropertyChanged(nameof(LastRead));
            // The total is kept before Show, so the tip composed inside Show already sees a newly
            // reported ceiling through MemoryLine.
            KeepTotal(sample.VramTotalMb);
            Show(sample);
            // The sample's own time is used as now, so a freshly applied sample reads 0 seconds
            // old.
            RefreshFreshness(at);
        }

        public void Describe(string detail)
        {
            ArgumentNullException.ThrowIfNull(detail);
            // Detail reaches the tip only for rows that are not local.
            Detail = detail;
            ComposeTip();
        }

        /// <summary>
        /// Names this card from a report by another source: its model and facts are quoted as
        /// stated, and no adapter is held for it.
        /// </summary>
        public void Identify(GpuInfo? card)
        {
            // Dropping the adapter first lets KeepTotal accept later sample totals, and makes
            // TotalVideoMb fall back to them.
            _adapter = null;
            // A null card, or a null or blank name, reads '—'.
            Model = Stated(card?.Name);
            IdentifyFacts(card);
            // This runs even when nothing changed, so the page re-reads the memory together with
            // the new name.
            AnnounceMemory();
        }

        /// <summary>
        /// Names this machine's own main graphics card, holding it as the adapter so its total
        /// memory is known.
        /// </summary>
        public void IdentifyLocalAdapter(GpuInfo card)
        {
            ArgumentNullException.ThrowIfNull(card);
            _adapter = card;
            // For the local adapter, Model shows the name the driver reports, as in Identify.
            Model = Stated(card.Name);
            IdentifyFacts(card);
            AnnounceMemory();
        }

        /// <summary>
        /// The driver and silicon facts shared by both naming paths above: the driver version, the
        /// compute capability, the total memory and the bus address, each stated rather than
        /// decorated.
        /// </summary>
        private void IdentifyFacts(GpuInfo? card)
        {
            // A null card sets all four texts to '—', because each helper returns '—' for missing
            // or non-positive input.
            DriverVersionText = Stated(card?.DriverVersion);
            ComputeCapabilityText = Capability(card?.ComputeCapability);
            TotalVideoMemoryText = VideoMemory(card?.TotalMb);
            PciBusText = FormatPciBus(card?.PciBusId);
        }

        /// <summary>
        /// Sets the profile's VRAM need for this device's card and lights <c>IsTooSmallToTrain</c>
        /// when a local card with a known total lands in <see cref="ResourceTier.Warn"/>; a card
        /// with no total yet is left alone. A null <paramref name="profile"/> clears the need.
        /// </summary>
        internal void JudgeAgainst(IBaseModelProfile? profile)
        {
            // A null profile clears the need, and the Video tile then reads as an ordinary usage
            // gauge.
            _trainingNeedsMb = profile is null ? null : HardwareMath.MinTotalVramMb(profile);
            // Only the Warn tier lights the flag. A remote row, a missing adapter or an adapter
            // without a positive total always leaves it false, even when the need is known.
            IsTooSmallToTrain = profile is not null && IsLocal
                && _adapter is { TotalMb: > 0 } adapter
                && HardwareMath.VramTier(profile, adapter.TotalMb) == ResourceTier.Warn;
            // TrainingNeedsMb has no setter, so it is raised by hand.
            OnPropertyChanged(nameof(TrainingNeedsMb));
            // The IsTooSmallToTrain setter does not rebuild tiles, so this call is what swaps the
            // Video tile and refreshes the tip's shortfall line.
            ReadTiles();
        }

        /// <summary>
        /// What a card with too little memory for the selected model's need reads instead: the
        /// Video memory tile gauged against what the model needs rather than against 100 percent.
        /// </summary>
        private bool _isTooSmallToTrain;
        public bool IsTooSmallToTrain
        {
            get => _isTooSmallToTrain;
            private set => SetProperty(ref _isTooSmallToTrain, value);
        }

        /// <summary>
        /// The selected profile's VRAM need in megabytes, read by the Video memory tile's gauge
        /// and its help line; null whenever there is no profile to name, which the tile reads as
        /// an ordinary usage gauge.
        /// </summary>
        private int? _trainingNeedsMb;
        public int? TrainingNeedsMb => _trainingNeedsMb;

        /// <summary>
        /// Megabytes as gigabytes in plain words: a whole number when close to one, otherwise
        /// one decimal place.
        /// </summary>
        internal static string LineGb(int megabytes)
        {
            // For example, 8150 MB is about 7.96 GB, within 0.05 of 8, so it reads '8 GB'. 12000
            // MB is 11.72 GB, which is not near a whole number, so it reads '11.7 GB'. 24576 MB
            // reads '24 GB'.
            double gigabytes = megabytes / 1024d;
            return Math.Abs(gigabytes - Math.Round(gigabytes)) < 0.05
                ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(gigabytes):0} GB")
                : string.Create(CultureInfo.InvariantCulture, $"{gigabytes:0.0} GB");
        }

        /// <summary>
        /// Remembers the total a sample reports while no adapter is held, announcing the memory
        /// again whenever it differs from the one remembered.
        /// </summary>
        private void KeepTotal(int? totalMb)
        {
            // With no adapter, the totals 8192, 8192, 0 and 8192 announce only once. Zero and null
            // are ignored and keep the remembered total, and a repeat of the same total is not
            // announced again.
            if (_adapter is null && totalMb is > 0 and var report && _readTotalVramMb != report)
            {
                _readTotalVramMb = report;
                AnnounceMemory();
            }
        }

        /// <summary>
        /// The page announces the card's memory with its name, so a card arriving late and a card
        /// reporting its ceiling late both re-read.
        /// </summary>
        private void AnnounceMemory()
        {
            // Everything that embeds the total is raised together. The tip is rebuilt because its
            // too-small line quotes MemoryLine.
            OnPropertyChanged(nameof(TotalVideoMb));
            OnPropertyChanged(nameof(MemoryLine));
            OnPropertyChanged(nameof(HasMemoryLine));
            OnPropertyChanged(nameof(SpokenName));
            ComposeTip();
        }

        /// <summary>
        /// This starts empty, and the constructor replaces it at once through ComposeTip.
        /// </summary>
        private SetupTip _tip = new("", Array.Empty<string>(), null);

        /// <summary>
        /// This initial value never survives construction, because the constructor assigns the
        /// required name.
        /// </summary>
        private string _name = "—";

        /// <summary>
        /// The Setup tip's words for this card, refreshed whenever anything or the freshness
        /// footers change rather than computed at read time, so the hover surface stands still.
        /// </summary>
        public SetupTip Tip
        {
            get => _tip;
            // SpokenHelp is derived from Tip, so it is raised only when SetProperty sees a
            // different tip.
            private set { if (SetProperty(ref _tip, value)) OnPropertyChanged(nameof(SpokenHelp)); }
        }

        /// <summary>
        /// The tip's heading, lines and quiet note as one spoken line.
        /// </summary>
        public string SpokenHelp => string.Join(" ", new[] { Tip.Heading }.Concat(Tip.Lines).Append(Tip.Quiet).Where(part => !string.IsNullOrEmpty(part)));

        /// <summary>
        /// A card's name, memory and status as one line. A card with no memory reading yet does
        /// not claim one.
        /// </summary>
        public string SpokenName
            => string.Join(", ", new[] { Name, MemoryLine, Status.Word }.Where(part => !string.IsNullOrEmpty(part)));

        /// <summary>
        /// Renames this device, keeping its id so the same row keeps its histories.
        /// </summary>
        internal void Retitle(string name)
        {
            // The name is trimmed after the blank check, so a name of only spaces throws rather
            // than becoming empty.
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            Name = name.Trim();
            // The tip's heading is the name, so the tip is rebuilt.
            ComposeTip();
        }

        /// <summary>
        /// Fills in the host's non-graphics facts: the processor, its logical-processor count, the
        /// machine's total memory and module speed. Only the local row shows them; sufficiency is
        /// judged against the selected profile when there is one.
        /// </summary>
        public void DescribeHost(HostMachineFacts? facts, IBaseModelProfile? profile)
        {
            // Remote rows only hide the sheets. Their host texts are left as they were.
            if (!IsLocal)
            {
                ShowsHostSheets = false;
                return;
            }
            ShowsHostSheets = true;
            // Missing facts reset every host text to '—' and clear both warnings, so nothing from
            // an earlier report lingers.
            if (facts is null)
            {
                ProcessorNameText ="—";
                LogicalProcessorCountText = "—";
                TotalSystemMemoryText = "—";
                MemorySpeedText = "—";
                ProcessorSufficiencyText = "—";
                MemorySufficiencyText = "—";
                ProcessorSufficiencyIsWarn = false;
                MemorySufficiencyIsWarn = false;
                return;
            }
            ProcessorNameText =Stated(facts.ProcessorName);
            // A zero or negative count reads '—'. A count of 16 reads '16', formatted without
            // culture.
            LogicalProcessorCountText =facts.LogicalProcessorCount > 0 ? string.Create(CultureInfo.InvariantCulture,$"{facts.LogicalProcessorCount}") : "—";
            // 16384 MB reads '16.0 GB'. Unlike LineGb, this always shows one decimal place.
            TotalSystemMemoryText =facts.TotalRamMb > 0 ? string.Create(CultureInfo.InvariantCulture,$"{facts.TotalRamMb / 1024d:0.0} GB") : "—";
            // A null or non-positive speed reads '—', and 3200 reads '3200 MHz'.
            MemorySpeedText =facts.MemorySpeedMhz is {} speed && speed > 0
                    ? string.Create(CultureInfo.InvariantCulture,$"{speed} MHz")
                    : "—";
            // Without a profile the facts still show, but sufficiency is not judged and neither
            // warning is lit.
            if (profile is null)
            {
                ProcessorSufficiencyText ="—";
                MemorySufficiencyText ="—";
                ProcessorSufficiencyIsWarn = false;
                MemorySufficiencyIsWarn = false;
                return;
            }
            ApplySufficiency(facts, profile);
        }

        /// <summary>
        /// Whether the host sheet's lines are shown; hidden for every row that is not local.
        /// </summary>
        private bool _showsHostSheets;
        public bool ShowsHostSheets
        {
            get => _showsHostSheets;
            private set => SetProperty(ref _showsHostSheets, value);
        }

        /// <summary>
        /// These host texts change only in DescribeHost and ApplySufficiency, and every one starts
        /// as '—'.
        /// </summary>
        private string _processorNameText = "—";
        public string ProcessorNameText
        {
            get => _processorNameText;
            private set => SetProperty(ref _processorNameText, value);
        }

        private string _logicalProcessorCountText = "—";
        public string LogicalProcessorCountText
        {
            get => _logicalProcessorCountText;
            private set => SetProperty(ref _logicalProcessorCountText, value);
        }

        private string _totalSystemMemoryText = "—";
        public string TotalSystemMemoryText
        {
            get => _totalSystemMemoryText;
            private set => SetProperty(ref _totalSystemMemoryText, value);
        }

        private string _memorySpeedText = "—";
        public string MemorySpeedText
        {
            get => _memorySpeedText;
            private set => SetProperty(ref _memorySpeedText, value);
        }

        private string _processorSufficiencyText = "—";
        public string ProcessorSufficiencyText
        {
            get => _processorSufficiencyText;
            private set => SetProperty(ref _processorSufficiencyText, value);
        }

        private string _memorySufficiencyText = "—";
        public string MemorySufficiencyText
        {
            get => _memorySufficiencyText;
            private set => SetProperty(ref _memorySufficiencyText, value);
        }

        /// <summary>
        /// The warn flags are true only when a tier was computed and was not Ok. An unknown count
        /// or total never warns.
        /// </summary>
        private bool _processorSufficiencyIsWarn;
        public bool ProcessorSufficiencyIsWarn
        {
            get => _processorSufficiencyIsWarn;
            private set => SetProperty(ref _processorSufficiencyIsWarn, value);
        }

        private bool _memorySufficiencyIsWarn;
        public bool MemorySufficiencyIsWarn
        {
            get => _memorySufficiencyIsWarn;
            private set => SetProperty(ref _memorySufficiencyIsWarn, value);
        }

        /// <summary>
        /// Whether the card is being slowed by heat: "Yes", "No", or "—" when unreported.
        /// </summary>
        public string HeatText
        {
            get => _heatText;
            private set => SetProperty(ref _heatText, value);
        }

        /// <summary>
        /// Whether the card is held at its power cap: "Yes", "No", or "—" when unreported.
        /// </summary>
        public string PowerCapText
        {
            get => _powerCapText;
            private set => SetProperty(ref _powerCapText, value);
        }

        public void Silence()
        {
            // This marks the row stopped but keeps the series histories, unlike
            // AgeOutStaleSamples.
            HasStopped = true;
            // The idle clock is cleared, so a later sample starts a fresh idle stretch.
            _utilIdleSince = null;
            FreshnessReading = null;
            FreshnessSeconds = null;
            // The tiles and flags are redrawn from the empty sample, so no old figure stays on a
            // tile. The last real sample is still held in _lastSample.
            Show(SystemTelemetrySample.Empty);
        }

        /// <summary>
        /// Forgets the histories of a reading that spoke too long ago and marks it stopped.
        /// </summary>
        public void AgeOutStaleSamples()
        {
            // This is the same as Silence except that the histories are wiped before the row is
            // marked stopped and redrawn.
            ClearHistories();
            HasStopped = true;
            _utilIdleSince = null;
            FreshnessReading = null;
            FreshnessSeconds = null;
            Show(SystemTelemetrySample.Empty);
        }

        /// <summary>
        /// Forgets the histories of a card that has idled, clears the idle clock and shows the
        /// last sample again.
        /// </summary>
        public void AgeOutUtilIdle()
        {
            // Unlike the stale case, the row is not marked stopped, and its freshness is left as
            // it was.
            ClearHistories();
            _utilIdleSince = null;
            // Redrawing from the last sample keeps the tiles' current figures after the histories
            // are gone. With no sample ever applied, the empty sample is used instead.
            if (_lastSample is not null)
            {
                Show(_lastSample);
                return;
            }
            Show(SystemTelemetrySample.Empty);
        }

        /// <summary>
        /// ??= keeps the first moment of an idle stretch. A call at t=0 followed by one at t=5 s
        /// leaves t=0.
        /// </summary>
        internal void NoteUtilIdle(DateTimeOffset at) => _utilIdleSince ??= at;

        /// <summary>
        /// This is called when the card is busy again, so the next idle reading starts a new
        /// stretch.
        /// </summary>
        internal void ResetUtilIdleWatch() => _utilIdleSince = null;

        internal void RefreshFreshness(DateTimeOffset now)
        {
            // A stopped row, or a row with no sample yet, has no freshness. The tip is not
            // recomposed on this path.
            if (HasStopped || _lastRead is not DateTimeOffset at)
            {
                FreshnessSeconds = null;
                FreshnessReading = null;
                return;
            }
            // The cast truncates and the result is floored at 0. An age of 4.9 s reads 4, and a
            // now earlier than the last read gives 0 rather than a negative age.
            int read = Math.Max(0, (int)(now - at).TotalSeconds);
            FreshnessSeconds = read;
            FreshnessReading = MachineCopy.ReadingFreshness(read);
            // The tip carries the freshness line, so it is rebuilt on every refresh.
            ComposeTip();
        }

        private void ClearHistories()
        {
            // This covers all six series, including the four in CardSeries.
            foreach (MachineSeries series in Series)
            {
                series.ClearHistory();
            }
        }

        private void ComposeTip()
        {
            // Lines go in a fixed order: stream state, identity facts, throttle flags, the cap
            // explanation, the shortfall, then freshness.
            List<string> lines = new List<string>();
            // The stopped note wins. The no-reading-yet line appears only for a live remote row
            // that has no history.
            if (_hasStopped)
            {
                lines.Add(MachineCopy.StreamStopped(_lastRead ?? default));
            }
            else if (!IsLocal && !HasAnyHistory)
            {
                lines.Add("No reading has arrived from this card yet.");
            }
            // Local rows add driver, capability and bus facts when CardFacts returns a line.
            // Remote rows add their worker detail instead, if it is not blank.
            if (IsLocal)
            {
                if (MachineCopy.CardFacts(DriverVersionText, ComputeCapabilityText, PciBusText) is { } facts)
                {
                    lines.Add(facts);
                }
            }
            else if (!string.IsNullOrWhiteSpace(Detail))
            {
                lines.Add(MachineCopy.Worker(Detail));
            }
            // Flags receives the 'Yes', 'No' or '—' texts, and a line is added only when it
            // returns one.
            if (MachineCopy.Flags(HeatText, PowerCapText) is { } flagged)
            {
                lines.Add(flagged);
            }
            // This is said only when the power cap text is exactly 'Yes'.
            if (Says(PowerCapText))
            {
                lines.Add("At its power cap, the card draws all the power it is allowed.");
            }
            // All three are needed: the flag, a known memory line and a known need. The need is
            // worded through LineGb, so 12288 MB reads '12 GB'.
            if (IsTooSmallToTrain && MemoryLine is { } shortfall && TrainingNeedsMb is { } need)
            {
                lines.Add(MachineCopy.TooSmallBecause(shortfall, LineGb(need)));
            }
            if (FreshnessReading is { } freshness)
            {
                lines.Add(freshness);
            }
            // Local rows state the sampling pace, and remote rows state only the count of
            // readings.
            string cutOff = IsLocal
                ? "The line is the last 60 readings, one every 2 seconds."
                : "The line is the last 60 readings.";
            // The name is the heading, and the quiet note is the cut-off sentence followed by the
            // shown-not-acted-on sentence.
            Tip = new SetupTip(
                Name,
                lines,
                $"{cutOff} Shown, never acted on: Calletec does not slow, pause or stop a run because of one.");
        }

        private void Show(SystemTelemetrySample sample)
        {
            // The load and processor series get the raw percentages, while their figure texts are
            // clamped to 0 to 100 by Percent.
            GpuSeries.Update(sample.GpuUtilPercent, Percent(sample.GpuUtilPercent));
            // Power is a share of the limit: 160 W drawn of 320 W gives 50, shown as '160 of 320
            // W'. Without a positive limit the share is null and the text is '—'.
            PowerSeries.Update(Share(sample.GpuPowerDrawWatts, sample.GpuPowerLimitWatts), Watts(sample.GpuPowerDrawWatts, sample.GpuPowerLimitWatts));
            // This uses the sample's own total, not TotalVideoMb, so the share follows what this
            // sample reported.
            VramSeries.Update(ShareOfTotal(sample.VramUsedMb, sample.VramTotalMb), Gigabytes(sample.VramUsedMb, sample.VramTotalMb));
            TemperatureSeries.Update(sample.GpuTemperatureC, Celsius(sample.GpuTemperatureC));
            CpuSeries.Update(sample.CpuPercent, Percent(sample.CpuPercent));
            RamSeries.Update(ShareOfTotal(sample.RamUsedMb, sample.RamTotalMb), Gigabytes(sample.RamUsedMb, sample.RamTotalMb));
            // The flags become 'Yes', 'No' or '—'. They are set before ReadTiles, which reads them
            // to add the heat and cap notes.
            HeatText = Stated(sample.GpuThermalThrottling);
            PowerCapText = Stated(sample.GpuPowerCapThrottling);
            ReadTiles();
            // HasAnyHistory has no field, so it is raised after every update.
            OnPropertyChanged(nameof(HasAnyHistory));
        }

        /// <summary>
        /// Rebuilds the read tiles from the series, with a note where the card says it is slowed
        /// by heat or held at its power cap.
        /// </summary>
        private void ReadTiles()
        {
            // Video memory on a card too small for the selected model: the gauge measures usage
            // against what the model needs, with a line at the need. Otherwise the ordinary
            // usage gauge.
            Video = _isTooSmallToTrain && _drawsShortfall ? TooSmallVideo() : Reading(VramSeries);
            // A heat note appears only when the flag is exactly 'Yes'. 'No' and '—' give no note.
            Heat = Reading(TemperatureSeries, note: Says(_heatText) ? "slowed by heat" : null);
            Power = Reading(PowerSeries, note: Says(_powerCapText) ? "at its cap" : null);
            // Load keeps its own label here, as in the constructor.
            Load = Reading(GpuSeries, label: "Load");
            Processor = Reading(CpuSeries);
            Memory = Reading(RamSeries);
            // ShowsLoadLine reads the load series' history, which the caller may just have
            // changed.
            OnPropertyChanged(nameof(ShowsLoadLine));
            // Every tile rebuild recomposes the tip, because its flag lines and shortfall line
            // depend on the same state.
            ComposeTip();
        }

        /// <summary>
        /// The Video memory tile at a card the selected model cannot train on: the card's usage
        /// and size on a fixed scale, with a line at what the model needs.
        /// </summary>
        private MachineReading TooSmallVideo()
        {
            // Without a positive adapter total or a known need there is nothing to scale, so the
            // ordinary gauge is returned.
            if (_adapter is not { TotalMb: > 0 } card || _trainingNeedsMb is not int needMb)
            {
                return Reading(VramSeries);
            }
            // Example: an 8192 MB card is 0.25 of the 32768 MB scale. Its usage share is
            // multiplied by 0.25, 0.25 is passed where Reading passes 1, and a need of 12288 MB
            // draws the line at 0.375, past the card's own end.
            const double scaleMb = GraphicsCardScaleMb;
            double cardVramFrac = (double)card.TotalMb / scaleMb;
            var gauge = new MachineGauge(VramSeries.Share * cardVramFrac, new[] { new MachineGaugeLine((double)needMb / scaleMb, MachineCopy.ToTrain(LineGb(needMb)), null) }, cardVramFrac);
            // The label and figure text stay the series' own. Only the gauge differs, and no note
            // is added.
            return new MachineReading(VramSeries.Label, VramSeries.FigureText, gauge, null);
        }

        /// <summary>
        /// The megabytes a full bar stands for on the too-small Video memory gauge, whatever the
        /// card's own size, so cards of different memory read against each other honestly.
        /// </summary>
        public const int GraphicsCardScaleMb = 32768;

        /// <summary>
        /// This is the ordinary tile: the series share, no lines and a scale of 1. The label
        /// defaults to the series label and the note to none.
        /// </summary>
        private static MachineReading Reading(MachineSeries series, string? label = null, string? note = null)
            => new(label ?? series.Label, series.FigureText, new MachineGauge(series.Share, Array.Empty<MachineGaugeLine>(), 1d), note);

        /// <summary>
        /// Whether the Video memory tile may draw the too-small gauge; changing it rebuilds the tiles.
        /// </summary>
        private bool _drawsShortfall;

        internal bool DrawsShortfall
        {
            get => _drawsShortfall;
            set
            {
                // Setting the same value does nothing. A change rebuilds the tiles, because the
                // Video tile draws the shortfall only when this and IsTooSmallToTrain are both
                // true.
                if (_drawsShortfall != value)
                {
                    _drawsShortfall = value;
                    ReadTiles();
                }
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so only the exact 'Yes' that Stated(bool?)
        /// produces counts.
        /// </summary>
        private static bool Says(string? flag) => string.Equals(flag, "Yes", StringComparison.Ordinal);

        /// <summary>
        /// A null or blank fact reads '—'. Anything else is trimmed.
        /// </summary>
        private static string Stated(string? fact) => string.IsNullOrWhiteSpace(fact) ? "—" : fact.Trim();

        /// <summary>
        /// NVML's spelling of a PCI bus id, "0000:07:00.0", with a zero domain left out, so it
        /// reads "07:00.0"; a non-zero domain keeps at least four digits. Anything that is not
        /// NVML's spelling is stated as reported.
        /// </summary>
        internal static string FormatPciBus(string? raw)
        {
            // A missing id reads '—' and is returned before any parsing.
            string stated = Stated(raw);
            if (stated == "—")
            {
                return stated;
            }
            // The expected shape is domain:bus:device.function. The domain must be 4 or 8 hex
            // digits, the bus any non-empty hex, and the last part hex on both sides of a dot.
            string[] parts = stated.Split(':');
            if (parts.Length != 3 || parts[0].Length is not (4 or 8) || !IsHex(parts[0]) || !IsHex(parts[1]) || !IsDeviceFunction(parts[2]))
            {
                // '0000:07:00' has no dot in its last part, so it comes back exactly as given.
                return stated;
            }
            // '00000001:0A:00.0' trims to '1' and is padded to '0001:0A:00.0'. '0000:07:00.0' and
            // '00000000:07:00.0' trim to nothing and read '07:00.0'.
            string domainTrimmed = parts[0].TrimStart('0');
            return domainTrimmed.Length == 0
                ? $"{parts[1]}:{parts[2]}"
                : $"{domainTrimmed.PadLeft(4, '0')}:{parts[1]}:{parts[2]}";
        }

        /// <summary>
        /// An empty part is not hex, so a shape such as '0000::00.0' fails. Upper and lower case
        /// digits both pass.
        /// </summary>
        private static bool IsHex(string part) => part.Length > 0 && part.All(Uri.IsHexDigit);

        private static bool IsDeviceFunction(string part)
        {
            int dot = part.IndexOf('.', StringComparison.Ordinal);
            // The first dot splits the part, and both sides must be hex. '00.0' passes. '.0' and
            // '00.' fail, and so does '0.0.0', because '0.0' is not hex.
            return dot > 0 && dot < part.Length - 1 && IsHex(part[..dot]) && IsHex(part[(dot + 1)..]);
        }

        /// <summary>
        /// 8.6 reads '8.6' and 7 reads '7.0'. Null, zero or negative values read '—'.
        /// </summary>
        private static string Capability(double? capability) => capability is > 0 and var value
            ? string.Create(CultureInfo.InvariantCulture, $"{value:0.0}")
            : "—";

        /// <summary>
        /// 24576 MB reads '24.0 GB'. A null or non-positive total reads '—'.
        /// </summary>
        private static string VideoMemory(int? totalMb) => totalMb is > 0 and var value
            ? string.Create(CultureInfo.InvariantCulture, $"{value / 1024d:0.0} GB")
            : "—";

        /// <summary>
        /// True reads 'Yes', false reads 'No' and null reads '—'. Says matches only the first of
        /// these.
        /// </summary>
        private static string Stated(bool? flag) => flag is { } said ? said ? "Yes" : "No" : "—";

        /// <summary>
        /// 99.5 rounds away from zero to '100%', -3 clamps to '0%' and 37.4 reads '37%'. Null reads
        /// '—'.
        /// </summary>
        private static string Percent(double? percent) => percent is { } value
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(Math.Clamp(value, 0, 100), MidpointRounding.AwayFromZero)}%")
            : "—";

        /// <summary>
        /// 64.5 reads '65 C'. Unlike Percent, there is no clamp.
        /// </summary>
        private static string Celsius(double? degrees) => degrees is { } value
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(value, MidpointRounding.AwayFromZero):0} C")
            : "—";

        /// <summary>
        /// 6144 of 8192 gives 75. A used figure above the total clamps to 100. A missing used
        /// figure, or a missing or non-positive total, gives null.
        /// </summary>
        private static double? ShareOfTotal(int? part, int? whole) => part is { } used && whole is > 0 and var total
            ? Math.Clamp((used / (double)total) * 100, 0, 100)
            : null;

        /// <summary>
        /// 6144 of 8192 MB reads '6.0 of 8.0 GB'. It reads '—' under the same conditions in which
        /// ShareOfTotal gives null.
        /// </summary>
        private static string Gigabytes(int? part, int? whole) => part is { } used && whole is > 0 and var total
            ? string.Create(CultureInfo.InvariantCulture, $"{used / 1024d:0.0} of {total / 1024d:0.0} GB")
            : "—";

        /// <summary>
        /// Judges this host's CPU and memory against the selected profile's CPU/RAM need
        /// (<see cref="HardwareMath.HostCpuTier"/>, <see cref="HardwareMath.HostRamTier"/>): a
        /// readiness fact about this machine for this model.
        /// </summary>
        private void ApplySufficiency(HostMachineFacts? facts, IBaseModelProfile profile)
        {
            // The processor tier depends only on the logical-processor count, and the profile is
            // not passed to it.
            if (facts is { LogicalProcessorCount: > 0 } processorFacts)
            {
                ResourceTier tier = HardwareMath.HostCpuTier(processorFacts.LogicalProcessorCount);
                // Every tier other than Ok reads 'Too little' and lights the warning.
                ProcessorSufficiencyText = tier == ResourceTier.Pass ? "Enough" : "Too little";
                ProcessorSufficiencyIsWarn = tier != ResourceTier.Pass;
            }
            else
            {
                ProcessorSufficiencyText = "—";
                ProcessorSufficiencyIsWarn = false;
            }
            // Memory, unlike the processor, is judged against the profile's need.
            if (facts is { TotalRamMb: > 0 } ramFacts)
            {
                ResourceTier tier = HardwareMath.HostRamTier(profile, ramFacts.TotalRamMb);
                MemorySufficiencyText = tier == ResourceTier.Pass ? "Enough" : "Too little";
                MemorySufficiencyIsWarn = tier != ResourceTier.Pass;
            }
            else
            {
                MemorySufficiencyText = "—";
                MemorySufficiencyIsWarn = false;
            }
        }

        /// <summary>
        /// The part as a percentage of a positive whole, clamped to 0–100; null when either is
        /// unknown.
        /// </summary>
        private static double? Share(double? part, double? whole) => part is { } used && whole is > 0 and var total
                ? Math.Clamp((used / total) * 100, 0, 100)
                : null;

        /// <summary>
        /// 250.4 W drawn of a 320 W cap reads '250 of 320 W'. A missing draw, a missing cap or a
        /// cap of zero or less reads '—'.
        /// </summary>
        private static string Watts(double? part, double? whole)
            => part is { } used && whole is { } cap && !(cap <= 0)
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(used, MidpointRounding.AwayFromZero):0} of {Math.Round(cap, MidpointRounding.AwayFromZero):0} W")
            : "—";
    }
}
