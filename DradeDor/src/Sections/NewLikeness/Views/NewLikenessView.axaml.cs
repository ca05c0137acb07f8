/*
 * Holds the state of a user control that callers can dispose: fixed references to its child
 * controls, nullable links to the top level, shell and view models it works with, cancellation
 * sources for pending work, and layout constants and cached sizes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Velopack;

namespace DradeDor.Sections.NewLikeness.Views;

using DradeDor.Controls;
using DradeDor.Sections.Consent.Views;
using DradeDor.Sections.Work.Views;
using DradeDor.Sections.NewLikeness.WindowRecording.Views;
using DradeDor.Motion;
using SkiaSharp;

public partial class NewLikenessView : UserControl, IDisposable
{
    /// <summary>
    /// Public and const, so code outside the class can read it, and other assemblies get the value
    /// copied in when they compile.
    /// </summary>
    public const double GalleryMinHeight = 150;

    /// <summary>
    /// These references are readonly, so they can only be set in a constructor or initializer and
    /// stay the same for the life of the view.
    /// </summary>
    private readonly Control _gallerySlot;
    private readonly Control _gallery;
    private readonly ItemsControl _galleryItems;
    private readonly Control _gatheredSlot;
    private readonly Control _gathered;
    private readonly ItemsControl _gatheredItems;
    private readonly Control _stepHost;
    private readonly Control _commandBar;
    private readonly Control _filterBar;
    private readonly Control _setPicture;
    private readonly NaturalWidthDecorator _waysOut;
    private readonly Control _reviewBarLine;
    private readonly Control _chooseBar;
    private readonly Control _chooseSlot;
    private readonly ScrollViewer _chooseScroll;
    private readonly Grid _chooseStep;
    private readonly Control _emptyState;
    private readonly Control _previewCard;
    private readonly ScrollViewer _previewStrip;
    private readonly Control _startGuard;
    private readonly Panel _tileContextLayer;
    private readonly Image _tileContextGhost;

    private TopLevel? _keyed;
    private WorkShellView? _shell;

    private NewLikenessViewModel? _tileContextScreen;
    private bool _tileContextOpen;
    private Control? _tileContextReturnFocus;
    private bool _tileContextReturnRinged;
    private object? _tileContextReturnShowed;
    private int _tileContextReturnIndex;
    private NewLikenessTileViewModel? _tileContextAbout;
    private int _tileContextAboutIndex;
    private bool _tileContextRemoving;
    /// <summary>
    /// Nullable, so null means there is no source at the moment.
    /// </summary>
    private CancellationTokenSource? _tileContextArriving;
    private CancellationTokenSource? _tileContextLeaving;
    private WindowBase? _activatedBy;
    private bool _glidesReflows;

    private Avalonia.Size _fittedFor;
    private double _lastGallerySlotHeight;
    /// <summary>
    /// The reference is fixed, but the contents can change; values come back in last-in, first-out
    /// order.
    /// </summary>
    private readonly Stack<double> _roomGivenUp = new();
    private const string AdviceGivenUp = "advice given up";
    private const string SummaryGivenUp = "summary given up";
    private Point? _menuAt;

    private NewLikenessViewModel? _chooseScreen;

    private CancellationTokenSource? _consentFolding;
    private Control? _waysInFocus;
    private bool _watchesFocus;
    /// <summary>
    /// Nullable bool, so it has three states, and null is distinct from both true and false.
    /// </summary>
    private bool? _consentUnfoldedApplied;
    /// <summary>
    /// Each item keeps its handler, because removing a handler with -= needs that same delegate
    /// instance.
    /// </summary>
    private readonly Dictionary<ListBoxItem, (WhereTrainingRunsSide Side, PropertyChangedEventHandler Handler)> _whereTrainingRunsCards = new();
    private ScrollViewer? _trainScroller;

    private AppMotionTokens? _motionTokens;
    private bool _fittingTheBand;
    /// <summary>
    /// Internal, so it is visible across this assembly but not outside it.
    /// </summary>
    internal const int PicturesPerFrame = 6;

    private const double CellGapDown = 8;

    private bool _drawingHeldPictures;
    private bool _focusWasInConsentTicks;
    /// <summary>
    /// The tuple elements have no names, so they are read as Item1, Item2 and Item3.
    /// </summary>
    private (NewLikenessStep, bool, bool) _gridShown;
    private double _measuredForWidth;

    private const double FolderPreviewTilePitch = 112;

    private const double ChooseSlotFloor = 160;

    private const double BandFitGutter = 12;
}
