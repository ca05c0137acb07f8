/*
 * Exposes a wizard project draft's training settings as bindable, clamped properties and keeps a
 * live training plan beside them. Every knob setter writes a new settings record into the draft
 * through SetKnob, which raises that knob and calls Recompute; Recompute asks the draft for a
 * fresh plan and re-raises every estimate property. Choosing a preset card replaces all knobs at
 * once, so every knob and the selection are raised before recomputing. Entitlements from an
 * optional watch decide which preset card and the Advanced toggle are locked, and they are
 * reapplied whenever the watch signals a change. Free VRAM and the GPU context are supplied from
 * outside, and each change to them triggers another recompute.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DradeDor.Licensing;
using DradeDor.Navigation;
using DradeDor.Onboarding.Acquisition;
using Calletec.Core.Common;
using Calletec.Core.Training;

namespace DradeDor.Wizard.Steps;

/// <summary>
/// view-model behind the Train Settings step.
/// Holds the chosen training knobs, and recomputes a
/// live plan with the pure core planner.
/// Round-trips the chosen knobs back through the
/// wizard-project draft and keeps the step in sync.
/// </summary>
public sealed partial class TrainSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The wizard-project draft the knobs are read from and written to.
    /// </summary>
    private readonly IWizardProjectDraft _draft;

    /// <summary>
    /// Caller-supplied entitlement watch.
    /// When supplied, the gated preset checks its ceiling;
    /// when null (the default), every preset reads as available.
    /// </summary>
    private readonly IEntitlementWatch? _entitlements;

    /// <summary>
    /// This feature slice's own ephemeral
    /// status-area. When supplied, a
    /// withheld preset hand-off is surfaced through it.
    /// </summary>
    private readonly StatusAreaViewModel? _status;

    /// <summary>
    /// Whether the "Advanced" disclosure is open.
    /// </summary>
    [ObservableProperty]
    private bool _isAdvancedExpanded;

    /// <summary>
    /// Free VRAM in megabytes; null means unknown, which WillFit treats as fitting and FreeVramText
    /// shows as "unknown".
    /// </summary>
    private int? _freeVramMb;
    private TrainingGpuContext _gpuContext;
    /// <summary>
    /// Caller-supplied read-back of free VRAM; while null, CanRecheckVram is false and the recheck
    /// command cannot execute.
    /// </summary>
    private Func<CancellationToken, Task<int?>?>? _recheckFreeVram;
    /// <summary>
    /// The latest plan from the draft; every estimate property reads from it, so it must be
    /// replaced before those properties are raised.
    /// </summary>
    private TrainingPlan _plan;

    /// <summary>
    /// Creates the view-model over the wizard-project draft.
    /// </summary>
    public TrainSettingsViewModel(
        IWizardProjectDraft draft,
        IEntitlementWatch? entitlements = null,
        StatusAreaViewModel? status = null)
    {
        // A null draft fails here, because every getter and setter reads or writes through it.
        _draft = draft ?? throw new ArgumentNullException(nameof(draft));
        _entitlements = entitlements;
        _status = status;
        // Cards are listed in display order; selection matches them by preset value, not by
        // position.
        Presets =
        [
            new PresetCardViewModel(TrainingPreset.Proof, "Proof",
                "The shortest run, to prove your machine trains. One step, not a real likeness.",
                "dim 16 · 1 step"),
            new PresetCardViewModel(TrainingPreset.TwoEpochs, "Two epochs",
                "Two passes over your photographs and two saved versions, so the comparison can be tried. Not a real likeness.",
                "dim 16 · 2 epochs · 1 repeat"),
            new PresetCardViewModel(TrainingPreset.Fast, "Fast",
                "Fewer steps for a quick likeness. Good for a first look.",
                "dim 16 · 6 epochs · 8 repeats"),
            new PresetCardViewModel(TrainingPreset.Balanced, "Balanced",
                "Recommended. Enough depth for a faithful likeness, without a long wait.",
                "dim 32 · 8 epochs · 10 repeats"),
        ];
        // The optimiser choices come from the same list the Optimizer setter validates against, so
        // the combobox never offers a value the setter would reject.
        OptimizerOptions = TrainingSettings.ValidOptimizers;
        TimestepOptions = new[] { TimestepSampling.Krea2Shift, TimestepSampling.Shift, TimestepSampling.FluxShift };
        LoraTargetOptions = new[] { LoraTarget.AllLinear, LoraTarget.AttentionOnly };
        // Plans before any free VRAM or GPU context is known, so the estimate properties have a
        // plan to read from the start. Warnings stays empty until Recompute first runs, which
        // happens on a knob, GPU context or free VRAM change, or on Refresh.
        _plan = _draft.PlanTraining(_freeVramMb, null);
        // Resolves card availability once at construction; later changes arrive through the
        // Changed event.
        ApplyEntitlements();
        if (_entitlements is not null)
        {
            // Entitlement changes relock or unlock the cards and the Advanced toggle while the
            // step is open.
            _entitlements.Changed += OnEntitlementsChanged;
        }
    }

    /// <summary>
    /// The named starting points the user picks from. Each card carries its own
    /// resolved <see cref="Availability"/> from the session's entitlement watch,
    /// so the view can lock just the gated card without re-reading
    /// entitlement state.
    /// </summary>
    public IReadOnlyList<PresetCardViewModel> Presets { get; }

    /// <summary>
    /// The preset currently applied, matched by its <see cref="TrainingPreset"/>
    /// (not by index into <see cref="Presets"/>) so the selected card stays bound
    /// to the actual chosen preset however the gated "High fidelity" card is
    /// locked or repositioned.
    /// </summary>
    public PresetCardViewModel? SelectedPresetCard
    {
        // Returns null when the draft's current preset matches none of the cards.
        get => Presets.FirstOrDefault(p => p.Preset == _draft.TrainingSettings.Preset);
        set
        {
            // Re-selecting the card already applied does nothing, so rebinding the current card
            // does not reapply its preset.
            if (value is null || value.Preset == _draft.TrainingSettings.Preset)
            {
                return;
            }

            // A withheld card's reason is already shown inline by the card
            // itself. Post a toast only when the status-area is supplied, and
            // only when this exact reason's toast is not already pending, so
            // a card that re-surfaces the same reason never stacks a second
            // identical toast.
            if (value.Availability is { IsAvailable: false } availability
                && availability.Reason is { } withheld)
            {
                // Toasts are compared by ordinal message text, so only an identical reason counts
                // as already pending.
                if (_status is not null
                    && !_status.Toasts.Any(t =>
                        string.Equals(t.Message, withheld, StringComparison.Ordinal)))
                {
                    _status.Post(withheld, ToastSeverity.Info);
                }

                // The draft's preset is unchanged, so raising the selection makes the view read
                // the getter again and snap back to the card that is still applied.
                OnPropertyChanged(nameof(SelectedPresetCard));
                return;
            }

            // Applying a preset replaces every knob, so raise every knob and
            // the selection together then recompute the budget.
            _draft.ChoosePreset(value.Preset);
            // Knobs are raised before the selection and the recompute, so the bound controls show
            // the preset's values by the time the estimate updates.
            RaiseAllKnobs();
            OnPropertyChanged(nameof(SelectedPresetCard));
            Recompute();
        }
    }

    /// <summary>Entitlement state for the Advanced-detail toggle.</summary>
    public Availability AdvancedAvailability => Entitlement("training.advanced");

    /// <summary>
    /// The entitlement watch's command that opens the pass overlay, or null
    /// when no entitlement watch is supplied.
    /// </summary>
    public IRelayCommand? ShowPassCommand => _entitlements?.ShowPass;

    /// <summary>
    /// Gets or sets the LoRA network dimension, clamped to the practical range.
    /// </summary>
    public int NetworkDim
    {
        get => _draft.TrainingSettings.NetworkDim;
        // Clamped before the record copy is stored, e.g. 200 becomes 128 and 2 becomes 4. The
        // caller-member name passed to SetKnob is this property's name, so only this knob is
        // raised.
        set => SetKnob(_draft.TrainingSettings with { NetworkDim = Clamp(value, TrainingSettings.NetworkDimMin, TrainingSettings.NetworkDimMax) });
    }

    /// <summary>
    /// Gets or sets the LoRA network alpha, clamped to the practical range.
    /// </summary>
    public int NetworkAlpha
    {
        get => _draft.TrainingSettings.NetworkAlpha;
        // Uses the same 4 to 128 range as the dimension, but each is clamped on its own; nothing
        // here ties the alpha to the dimension.
        set => SetKnob(_draft.TrainingSettings with { NetworkAlpha = Clamp(value, TrainingSettings.NetworkDimMin, TrainingSettings.NetworkDimMax) });
    }

    /// <summary>
    /// Gets or sets the total epoch count.
    /// </summary>
    public int MaxTrainEpochs
    {
        get => _draft.TrainingSettings.MaxTrainEpochs;
        // Epochs are held between 1 and 20, so a value of 0 is stored as 1.
        set => SetKnob(_draft.TrainingSettings with { MaxTrainEpochs = Clamp(value, TrainingSettings.EpochsMin, TrainingSettings.EpochsMax) });
    }

    /// <summary>
    /// Gets or sets the repeat count per photograph.
    /// </summary>
    public int NumRepeats
    {
        get => _draft.TrainingSettings.NumRepeats;
        // Repeats use the same 1 to 20 range, e.g. 25 is stored as 20.
        set => SetKnob(_draft.TrainingSettings with { NumRepeats = Clamp(value, TrainingSettings.NumRepeatsMin, TrainingSettings.NumRepeatsMax) });
    }

    /// <summary>
    /// Gets or sets the learning rate, clamped to the practical range.
    /// </summary>
    public double LearningRate
    {
        get => _draft.TrainingSettings.LearningRate;
        // The double overload of Clamp is used, e.g. 0.001 becomes 0.0002 and 0.00001 becomes
        // 0.00005.
        set => SetKnob(_draft.TrainingSettings with { LearningRate = Clamp(value, TrainingSettings.LearningRateMin, TrainingSettings.LearningRateMax) });
    }

    /// <summary>
    /// Gets or sets how often a checkpoint is saved.
    /// </summary>
    public int SaveEveryNEpochs
    {
        get => _draft.TrainingSettings.SaveEveryNEpochs;
        // Saving is held between every 1 and every 4 epochs.
        set => SetKnob(_draft.TrainingSettings with { SaveEveryNEpochs = Clamp(value, TrainingSettings.SaveEveryMin, TrainingSettings.SaveEveryMax) });
    }

    /// <summary>
    /// Gets or sets the training resolution, clamped to the practical range.
    /// </summary>
    public int Resolution
    {
        get => _draft.TrainingSettings.Resolution;
        // Only the range is enforced, e.g. 512 becomes 768 and 2048 becomes 1280; any value
        // between the bounds is kept as given.
        set => SetKnob(_draft.TrainingSettings with { Resolution = Clamp(value, TrainingSettings.ResolutionMin, TrainingSettings.ResolutionMax) });
    }

    /// <summary>
    /// Gets or sets the discrete-flow shift, clamped.
    /// </summary>
    public double DiscreteFlowShift
    {
        get => _draft.TrainingSettings.DiscreteFlowShift;
        // Clamped and stored even when the sampling is not Shift; ShowsDiscreteFlowShift only
        // hides the control.
        set => SetKnob(_draft.TrainingSettings with { DiscreteFlowShift = Clamp(value, TrainingSettings.DiscreteFlowShiftMin, TrainingSettings.DiscreteFlowShiftMax) });
    }

    /// <summary>
    /// Gets a value indicating whether the discrete-flow shift applies to the
    /// selected timestep sampling; outside it the slider reads as inert rather
    /// than as a value the run failed to apply.
    /// </summary>
    public bool ShowsDiscreteFlowShift => TimestepSampling == TimestepSampling.Shift;

    /// <summary>
    /// Gets or sets the run seed.
    /// </summary>
    public int Seed
    {
        get => _draft.TrainingSettings.Seed;
        // Any int is accepted as the seed without clamping.
        set => SetKnob(_draft.TrainingSettings with { Seed = value });
    }

    /// <summary>
    /// The optimisers the runner accepts.
    /// </summary>
    public IReadOnlyList<string> OptimizerOptions { get; }

    /// <summary>
    /// Gets or sets the chosen optimiser, bound to the combobox — restricted to
    /// the optimisers the runner accepts.
    /// </summary>
    public string Optimizer
    {
        get => _draft.TrainingSettings.Optimizer;
        set
        {
            // A null value, or text not found by an ordinal, case-sensitive match, is ignored
            // without writing or raising anything.
            if (value is null || !TrainingSettings.ValidOptimizers.Contains(value, StringComparer.Ordinal))
            {
                return;
            }

            SetKnob(_draft.TrainingSettings with { Optimizer = value });
        }
    }

    /// <summary>
    /// The timestep-sampling options, the recommendation first.
    /// </summary>
    public IReadOnlyList<TimestepSampling> TimestepOptions { get; }

    /// <summary>
    /// Gets or sets the timestep sampling strategy.
    /// </summary>
    public TimestepSampling TimestepSampling
    {
        get => _draft.TrainingSettings.TimestepSampling;
        set
        {
            // ShowsDiscreteFlowShift is derived from the sampling, so it is raised after the knob
            // has been written.
            SetKnob(_draft.TrainingSettings with { TimestepSampling = value });
            OnPropertyChanged(nameof(ShowsDiscreteFlowShift));
        }
    }

    /// <summary>
    /// The LoRA-target options, most common first.
    /// </summary>
    public IReadOnlyList<LoraTarget> LoraTargetOptions { get; }

    /// <summary>
    /// Gets or sets the LoRA target, bound to the combobox.
    /// </summary>
    public LoraTarget LoraTarget
    {
        get => _draft.TrainingSettings.LoraTarget;
        // Any enum value is stored; the setter does not restrict it to LoraTargetOptions.
        set => SetKnob(_draft.TrainingSettings with { LoraTarget = value });
    }

    /// <summary>
    /// Gets or sets a value indicating whether fp8 quantisation is on — the headline memory saver —
    /// exposed as one switch
    /// over both producing flags.
    /// </summary>
    public bool Fp8
    {
        // Reads true only when both flags are set, so a draft with just one of them set shows the
        // switch off; writing sets both flags to the same value.
        get => _draft.TrainingSettings.Fp8Base && _draft.TrainingSettings.Fp8Scaled;
        set => SetKnob(_draft.TrainingSettings with { Fp8Base = value, Fp8Scaled = value });
    }

    /// <summary>
    /// Gets or sets a value indicating whether gradient checkpointing is enabled.
    /// </summary>
    public bool GradientCheckpointing
    {
        get => _draft.TrainingSettings.GradientCheckpointing;
        set => SetKnob(_draft.TrainingSettings with { GradientCheckpointing = value });
    }

    /// <summary>
    /// Gets or sets the GPU preflight's handoff token that the estimate is
    /// recomputed against.
    /// </summary>
    public TrainingGpuContext GpuContext
    {
        get => _gpuContext;
        set
        {
            // An equal value skips the recompute, so rebinding the same context does not replan.
            if (_gpuContext == value)
            {
                return;
            }

            _gpuContext = value;
            Recompute();
        }
    }

    /// <summary>
    /// Gets a value indicating whether a free-VRAM read-back has been supplied,
    /// so a caller injects the machine read without the view-model
    /// taking a process dependency.
    /// </summary>
    public bool CanRecheckVram => _recheckFreeVram is not null;

    /// <summary>
    /// Wires the explicit refresh of the free-VRAM read-back.
    /// Pass <c>null</c> to leave the button inert.
    /// </summary>
    public void ConfigureVramRecheck(Func<CancellationToken, Task<int?>?>? recheck)
    {
        // Raising CanRecheckVram and requerying the command lets the button enable or disable as
        // soon as the read-back is wired or removed.
        _recheckFreeVram = recheck;
        OnPropertyChanged(nameof(CanRecheckVram));
        RecheckVramCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-invokes the caller-supplied free-VRAM read-back and recomputes
    /// against a fresh number, leaving the prior figure intact when the
    /// refresh yields no figure.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecheckVram))]
    private async Task RecheckVramAsync()
    {
        if (_recheckFreeVram is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the captured context, so the FreeVramMb set below raises
        // its notifications there.
        int? refreshed = await _recheckFreeVram(CancellationToken.None).ConfigureAwait(true);
        // A null result leaves the previous figure in place and skips the recompute.
        if (refreshed is int value)
        {
            FreeVramMb = value;
        }
    }

    /// <summary>
    /// Gets or sets the free-VRAM floor read on the entry screen, recomputing against it.
    /// </summary>
    public int? FreeVramMb
    {
        get => _freeVramMb;
        set
        {
            // Same guard as GpuContext: an unchanged value does not replan.
            if (_freeVramMb == value)
            {
                return;
            }

            _freeVramMb = value;
            Recompute();
        }
    }

    /// <summary>
    /// Gets the optimiser steps in one epoch.
    /// </summary>
    public int StepsPerEpoch => _plan.StepsPerEpoch;

    /// <summary>
    /// Gets the total optimiser steps.
    /// </summary>
    public int TotalSteps => _plan.TotalSteps;

    /// <summary>
    /// Gets the training-eligible photograph count.
    /// </summary>
    public int IncludedImages => _plan.IncludedImages;

    /// <summary>
    /// Gets the blocks recommended to swap.
    /// </summary>
    public int BlocksToSwap => _plan.BlocksToSwap;

    /// <summary>
    /// Gets the planner's estimated peak VRAM usage in megabytes.
    /// </summary>
    public int EstVramMb => _plan.EstVramMb;

    /// <summary>
    /// Gets the estimated VRAM as display text.
    /// </summary>
    public string EstVramText
    {
        // Invariant culture keeps the number free of group separators, e.g. 12000 reads as "12000
        // MB".
        get => string.Create(CultureInfo.InvariantCulture, $"{_plan.EstVramMb} MB");
    }

    /// <summary>
    /// Gets the free VRAM as display text, or "unknown".
    /// </summary>
    public string FreeVramText
    {
        get
        {
            if (_freeVramMb is not int freeMb)
            {
                return "unknown";
            }

            return string.Create(CultureInfo.InvariantCulture, $"{freeMb} MB");
        }
    }

    /// <summary>
    /// Gets the formatted training time, or an em-dash when not ready.
    /// </summary>
    public string HonestTime
    {
        // The estimate in minutes is multiplied by 60 before Describe, e.g. 12.5 becomes 750.0;
        // when Describe returns null, an em dash is shown.
        get => HonestDuration.Describe(_plan.EstMinutes * 60.0) ?? "—";
    }

    /// <summary>
    /// Gets a value indicating whether the estimated VRAM fits in free VRAM.
    /// </summary>
    public bool WillFit
    {
        get
        {
            // Unknown free VRAM counts as fitting. With an estimate of 14000 and free VRAM of
            // 12000, this returns false, so HasVramWarning turns true.
            return _freeVramMb is not int freeMb || _plan.EstVramMb <= freeMb;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the training won't fit in free VRAM.
    /// </summary>
    public bool HasVramWarning => !WillFit;

    /// <summary>
    /// Gets a value indicating whether the local run would swap blocks to system RAM.
    /// </summary>
    public bool HasLocalSwapNotice => BlockSwapGuidance.LocalRunWillSwap(_plan.BlocksToSwap);

    /// <summary>
    /// Gets the plain-language local swap notice.
    /// </summary>
    public string LocalSwapNotice
    {
        get
        {
            // When the plan swaps no blocks locally, an empty string is returned, so a bound text
            // shows nothing.
            if (!HasLocalSwapNotice)
            {
                return string.Empty;
            }

            return BlockSwapGuidance.LocalSwapNotice();
        }
    }

    /// <summary>
    /// Gets a value indicating whether there are plan warnings.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>
    /// Gets the plan's warnings, in a steady display order.
    /// </summary>
    public ObservableCollection<string> Warnings { get; } = [];

    /// <summary>
    /// Forces a recomputation of the estimate.
    /// </summary>
    public void Refresh() => Recompute();

    /// <summary>
    /// Cuts the "Advanced" disclosure open or closed —
    /// inert (the disclosure stays as it is) when it can't be cut open because it's
    /// locked.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanToggleAdvanced))]
    private void ToggleAdvanced()
    {
        // When the section is locked and closed, the command leaves it closed; a section that is
        // already open can still be closed while locked.
        if (!CanToggleAdvanced() && !IsAdvancedExpanded)
        {
            return;
        }

        IsAdvancedExpanded = !IsAdvancedExpanded;
    }

    private bool CanToggleAdvanced() => AdvancedAvailability.IsAvailable;

    /// <summary>
    /// Without an entitlement watch, every feature reads as available.
    /// </summary>
    private Availability Entitlement(string featureId) =>
        _entitlements?.ForFeature(featureId) ?? Availability.Available;

    private void ApplyEntitlements()
    {
        foreach (PresetCardViewModel card in Presets)
        {
            // Only a card whose preset is HighFidelity reads the high-fidelity entitlement; every
            // other card is marked available.
            card.Availability = card.Preset == TrainingPreset.HighFidelity
                ? Entitlement("training.high-fidelity")
                : Availability.Available;
        }
    }

    /// <summary>
    /// Reapplies card locks and refreshes the Advanced availability and command state; it does not
    /// recompute the plan or change the selection.
    /// </summary>
    private void OnEntitlementsChanged(object? sender, EventArgs e)
    {
        ApplyEntitlements();
        OnPropertyChanged(nameof(AdvancedAvailability));
        ToggleAdvancedCommand.NotifyCanExecuteChanged();
    }

    private void SetKnob(TrainingSettings next, [CallerMemberName] string? knob = null)
    {
        // The draft is written before the knob is raised, so a bound control reading the getter
        // sees the new value.
        _draft.TrainingSettings = next;
        // Null only if a caller passes null on purpose; the raise is then skipped, but the
        // recompute still runs.
        if (knob is not null)
        {
            OnPropertyChanged(knob);
        }

        Recompute();
    }

    private void Recompute()
    {
        // The current free VRAM and GPU context are always passed, so every recompute reflects the
        // latest inputs.
        _plan = _draft.PlanTraining(_freeVramMb, _gpuContext);
        // Clearing and refilling keeps the collection in the plan's own warning order instead of
        // merging it with the old list.
        Warnings.Clear();
        foreach (string warning in _plan.Warnings)
        {
            Warnings.Add(warning);
        }

        // Raised only after _plan is replaced, so each listener reads figures from the new plan.
        foreach (string estimate in EstimateProps)
        {
            OnPropertyChanged(estimate);
        }
    }

    /// <summary>
    /// Used after a preset is applied, because that one call changes every knob at once.
    /// </summary>
    private void RaiseAllKnobs()
    {
        foreach (string knob in KnobProps)
        {
            OnPropertyChanged(knob);
        }
    }

    private static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);

    private static double Clamp(double value, double min, double max) => Math.Clamp(value, min, max);

    /// <summary>
    /// Names raised after every recompute; a new property derived from the plan or from free VRAM
    /// must be added here, or it will go stale.
    /// </summary>
    private static readonly string[] EstimateProps =
    [
        nameof(StepsPerEpoch), nameof(TotalSteps), nameof(IncludedImages), nameof(BlocksToSwap),
        nameof(EstVramMb), nameof(EstVramText), nameof(FreeVramText), nameof(HonestTime),
        nameof(WillFit), nameof(HasVramWarning), nameof(HasLocalSwapNotice), nameof(LocalSwapNotice),
        "HasFreeVram", nameof(HasWarnings),
    ];

    /// <summary>
    /// Names raised when a preset replaces all knobs. ShowsDiscreteFlowShift is included because a
    /// preset can change the sampling.
    /// </summary>
    private static readonly string[] KnobProps =
    [
        nameof(NetworkDim), nameof(NetworkAlpha), nameof(MaxTrainEpochs), nameof(NumRepeats),
        nameof(LearningRate), nameof(SaveEveryNEpochs), nameof(Resolution), nameof(DiscreteFlowShift),
        nameof(Seed), nameof(Optimizer), nameof(TimestepSampling), nameof(ShowsDiscreteFlowShift),
        nameof(LoraTarget), nameof(Fp8), nameof(GradientCheckpointing),
    ];
}
