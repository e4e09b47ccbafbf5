using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dratarel.SMap;
using Dratarel.SMap.Wpf;

namespace Dratarel.SNav.Wpf;

/// <summary>
/// The live ride as a WPF control. It wires together the map, the banner with its lanes and exit
/// badge, the route offer and the alternatives, and the bottom card with the speed limit. It also
/// holds the continuous-run controls (the approach card, the choice prompt, the arrival sheet) and
/// a GPS source, with speech when the control is built with a voice. A part with nothing to show
/// is collapsed.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public class SNavView : ContentControl, IDisposable
{
    /// <summary>
    /// The brushes are frozen and static, so every instance shares them and no copy is made per
    /// control.
    /// </summary>
    static readonly Brush BannerBrush = Frozen(Color.FromRgb(30, 58, 138));     // blue-900
    static readonly Brush EtaBrush = Frozen(Color.FromRgb(21, 128, 61));        // green-700
    static readonly Brush ApproachBrush = Frozen(Color.FromRgb(255, 247, 237)); // orange-50: the stop is theirs to act on
    static readonly Brush AccentBrush = Frozen(Color.FromRgb(249, 115, 22));    // orange-500
    static readonly Brush GripBrush = Frozen(Color.FromRgb(203, 213, 225));     // slate-300: the sheet's handle, meant to be seen

    readonly INavPositionSource positions;

    /// <summary>
    /// The voice output, built in the constructor when a voice is asked for, or by the first
    /// <see cref="MakeSpeaker"/> call otherwise.
    /// </summary>
    SNavWindowsSpeech? speech;
    readonly Border banner;
    readonly TextBlock bannerDistance;
    readonly TextBlock bannerText;
    readonly Border offer;
    readonly TextBlock offerText;
    readonly Button take;
    readonly Button keep;
    readonly Border card;
    readonly TextBlock eta;
    readonly TextBlock left;
    readonly TextBlock stop;
    readonly TextBlock stopsLeft;
    readonly Button mute;
    readonly Button close;
    readonly Border ended;
    /// <summary>
    /// false while the card is hidden, and cleared again when it hides, so every fresh showing
    /// rebuilds the card once with the current labels and content.
    /// </summary>
    bool endedDrawn;                        // the "Trip ended" default is built once, not per redraw
    readonly Border approach;
    readonly TextBlock approachTitle;
    readonly Button approachToggle;
    readonly StackPanel approachBody;
    readonly TextBlock approachDetail;
    readonly ContentControl approachSlot;
    readonly Border prompt;
    readonly TextBlock promptText;
    readonly StackPanel promptChoices;
    readonly Border sheet;
    readonly Border handle;
    readonly TextBlock sheetTitle;
    readonly Button sheetToggle;
    readonly StackPanel sheetBody;
    readonly ScrollViewer sheetScroll;
    readonly Dictionary<string, UIElement> approachElements = [];
    readonly Dictionary<string, UIElement> arrivalElements = [];
    string? drawnApproach;
    string drawnArrival = "";
    string? drawnLeft;
    /// <summary>
    /// Measured against the control rather than the handle, because the handle moves as the sheet
    /// is resized under the pointer.
    /// </summary>
    double? dragFrom;                       // the handle's last position, while the host is dragging it
    bool sheetShown;
    bool disposed;
    readonly Border bannerOffline;
    readonly TextBlock bannerOfflineText;
    readonly TextBlock returnArrow;
    readonly Border exitBadge;
    readonly TextBlock exitText;
    readonly TextBlock toward;
    readonly StackPanel laneStrip;
    readonly ContentControl limitSlot;
    readonly WrapPanel alternatives;
    readonly SNavWindowsMotionSource motion = SNavWindowsMotionSource.CreateDefault();
    SNavClock? clock;
    string drawnLanes = "";
    string drawnAlternatives = "";
    SNavSpeedLimitBadge? drawnLimit;

    public SNavView(
        NavController controller,
        INavPositionSource positions,
        SMapOptions mapOptions,
        SNavTexts? texts = null,
        bool voice = true)
    {
        Controller = controller ?? throw new ArgumentNullException(nameof(controller));
        this.positions = positions ?? throw new ArgumentNullException(nameof(positions));
        Map = new SMapView(mapOptions ?? throw new ArgumentNullException(nameof(mapOptions)));
        Guidance = new SNavGuidance(controller, texts);
        Binding = new SNavMapBinding(new SNavSMapMap(Map), controller);
        // Stays null without a voice; RunControls can build one later through MakeSpeaker.
        SNavSpeaker? speaker = null;
        if (voice)
        {
            speech = new SNavWindowsSpeech();
            speaker = new SNavSpeaker(controller, speech);
        }

        RunControls = new SNavRunControls(controller, speaker, MakeSpeaker, texts);
        Continuous = new SNavContinuous(controller, null, speaker, texts);
        banner = new() { Background = BannerBrush, Padding = new(14), Visibility = Visibility.Collapsed };
        bannerDistance = new()
        {
            Foreground = Brushes.White,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        bannerText = new()
        {
            Foreground = Brushes.White,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        offer = new()
        {
            Background = Brushes.White,
            Padding = new(14, 8, 14, 8),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new(0, 0, 0, 1),
            Visibility = Visibility.Collapsed
        };
        offerText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        take = new() { Margin = new(8, 0, 0, 0), Padding = new(10, 4, 10, 4) };
        keep = new() { Margin = new(8, 0, 0, 0), Padding = new(10, 4, 10, 4) };
        card = new()
        {
            Background = Brushes.White,
            Padding = new(16, 12, 16, 12),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new(0, 1, 0, 0),
            Visibility = Visibility.Collapsed
        };
        eta = new() { FontSize = 24, FontWeight = FontWeights.Bold, Foreground = EtaBrush };
        left = new();
        stop = new() { FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        stopsLeft = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        mute = new() { Margin = new(16, 0, 0, 0), Padding = new(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center };
        close = new() { Margin = new(8, 0, 0, 0), Padding = new(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        ended = new()
        {
            Background = Brushes.White,
            Padding = new(16, 12, 16, 12),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new(0, 1, 0, 0),
            Visibility = Visibility.Collapsed
        };
        // The approach card: orange because the stop is theirs to act on.
        approach = new()
        {
            Background = ApproachBrush,
            BorderBrush = AccentBrush,
            BorderThickness = new(4, 0, 0, 1),
            Padding = new(14, 8, 14, 8),
            Visibility = Visibility.Collapsed
        };
        approachTitle = new()
        {
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        approachToggle = new() { Padding = new(10, 2, 10, 2) };
        approachBody = new() { Margin = new(0, 4, 0, 0) };
        approachDetail = new();
        approachSlot = new();
        prompt = new()
        {
            Background = Brushes.White,
            BorderBrush = AccentBrush,
            BorderThickness = new(0, 0, 0, 2),
            Padding = new(14, 8, 14, 8),
            Visibility = Visibility.Collapsed
        };
        promptText = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        promptChoices = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The arrival sheet: white, with a grip, no orange. Foldable by handle drag or the toggle.
        sheet = new()
        {
            Background = Brushes.White,
            BorderBrush = Brushes.LightGray,
            BorderThickness = new(0, 1, 0, 0),
            Visibility = Visibility.Collapsed
        };
        handle = new()
        {
            Background = Brushes.White,
            Padding = new(14, 4, 14, 6),
            // Windows's drag cursor, so the grip reads as draggable and as the system's.
            Cursor = System.Windows.Input.Cursors.SizeNS
        };
        sheetTitle = new()
        {
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            // not Wrap: the handle's compact header has to stay one line
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The toggle sits on the handle but keeps the ordinary cursor, so it reads as a button.
        sheetToggle = new() { Padding = new(10, 2, 10, 2), Cursor = System.Windows.Input.Cursors.Arrow };
        sheetBody = new() { Margin = new(14, 0, 14, 8) };
        sheetScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        bannerOffline = new()
        {
            Background = OfflineBrush,
            CornerRadius = new(10),
            Padding = new(8, 2, 8, 2),
            Margin = new(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        bannerOfflineText = new() { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
        returnArrow = new()
        {
            Text = "↑",
            Foreground = Brushes.White,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Margin = new(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new(0.5, 0.5),
            Visibility = Visibility.Collapsed
        };
        exitBadge = new()
        {
            Background = ExitBrush,
            BorderBrush = Brushes.White,
            BorderThickness = new(1.5),
            CornerRadius = new(4),
            Padding = new(6, 1, 6, 1),
            Margin = new(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        exitText = new() { Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 16 };
        toward = new()
        {
            Foreground = Brushes.White,
            Margin = new(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        laneStrip = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        limitSlot = new() { Margin = new(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        alternatives = new() { Background = Brushes.White, Visibility = Visibility.Collapsed };

        // The banner's first line: the offline tag at the right, then the return arrow, the distance
        // and the exit badge at the left, and the text filling the rest.
        bannerOffline.Child = bannerOfflineText;
        exitBadge.Child = exitText;
        // Set once here so Draw can cast RenderTransform to RotateTransform and change only its
        // Angle; another transform type there would make that cast throw.
        returnArrow.RenderTransform = new RotateTransform(0);
        // A DockPanel lays out its docked children in Children order, so the offline tag claims
        // the right edge first. The last child, bannerText, fills what is left.
        DockPanel.SetDock(bannerOffline, Dock.Right);
        DockPanel.SetDock(returnArrow, Dock.Left);
        DockPanel.SetDock(bannerDistance, Dock.Left);
        DockPanel.SetDock(exitBadge, Dock.Left);
        var bannerHead = new DockPanel
        {
            Children = { bannerOffline, returnArrow, bannerDistance, exitBadge, bannerText }
        };
        banner.Child = new StackPanel { Children = { bannerHead, toward, laneStrip } };
        var offerButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { take, keep }
        };
        DockPanel.SetDock(offerButtons, Dock.Right);
        // The buttons come first so they dock right before the text fills the rest.
        offer.Child = new DockPanel { Children = { offerButtons, offerText } };
        take.Click += (_, _) => Guidance.Take();
        keep.Click += (_, _) => Guidance.Keep();
        var stopInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { stop, stopsLeft } };
        var etaInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { eta, left } };
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(mute, Dock.Right);
        DockPanel.SetDock(stopInfo, Dock.Right);
        DockPanel.SetDock(limitSlot, Dock.Left);
        // close docks outermost on the right, with mute, the stop info and the limit slot inward
        // from the edges, and the ETA filling the middle.
        card.Child = new DockPanel
        {
            Children = { close, mute, stopInfo, limitSlot, etaInfo }
        };
        mute.Click += (_, _) => RunControls.ToggleVoice();
        close.Click += (_, _) => RunControls.Exit();
        DockPanel.SetDock(approachToggle, Dock.Right);
        approachBody.Children.Add(approachDetail);
        approachBody.Children.Add(approachSlot);
        approach.Child = new StackPanel
        {
            Children =
            {
                new DockPanel { Children = { approachToggle, approachTitle } },
                approachBody
            }
        };
        approachToggle.Click += (_, _) => Continuous.ToggleApproach();
        DockPanel.SetDock(promptChoices, Dock.Right);
        prompt.Child = new DockPanel
        {
            Children = { promptChoices, promptText }
        };
        var grip = new Border
        {
            Width = 40,
            Height = 4,
            CornerRadius = new(2),
            Background = GripBrush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 6)
        };
        DockPanel.SetDock(sheetToggle, Dock.Right);
        var sheetHeader = new DockPanel { Children = { sheetToggle, sheetTitle } };
        handle.Child = new StackPanel { Children = { grip, sheetHeader } };
        sheetScroll.Content = sheetBody;
        // The grip on top, the scrollable body filling the rest of the sheet's computed height.
        DockPanel.SetDock(handle, Dock.Top);
        sheet.Child = new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                handle,
                sheetScroll
            }
        };
        sheetToggle.Click += (_, _) =>
        {
            // ToggleFold reports whether the fold changed, and the sheet is resized only then.
            if (ArrivalSheet.ToggleFold()) SizeSheet();
        };
        handle.MouseLeftButtonDown += OnHandleDown;
        handle.MouseMove += OnHandleMove;
        handle.MouseLeftButtonUp += OnHandleUp;
        // Capture can be lost without a button-up event. Clearing the drag here stops later moves
        // from resizing the sheet.
        handle.LostMouseCapture += (_, _) => dragFrom = null;
        // The DockPanel order is also the visual order: the banner, approach, prompt, offer and
        // alternatives on top, the card, run-ended card and arrival sheet at the bottom, the map between.
        DockPanel.SetDock(banner, Dock.Top);
        DockPanel.SetDock(approach, Dock.Top);
        DockPanel.SetDock(prompt, Dock.Top);
        DockPanel.SetDock(offer, Dock.Top);
        DockPanel.SetDock(alternatives, Dock.Top);
        DockPanel.SetDock(card, Dock.Bottom);
        DockPanel.SetDock(ended, Dock.Bottom);
        DockPanel.SetDock(sheet, Dock.Bottom);
        // Map is the last child, so it takes whatever height the docked parts leave.
        Content = new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                banner,
                approach,
                prompt,
                offer,
                alternatives,
                card,
                ended,
                sheet,
                Map
            }
        };
        // Resizing the control resizes a visible sheet.
        SizeChanged += (_, _) => SizeSheet();
        // Guidance, Continuous and RunControls may raise their events off the UI thread, so every
        // redraw goes through OnUi.
        Guidance.Changed += (_, _) => OnUi(Draw);
        Guidance.Chime += (_, _) => OnUi(() => System.Media.SystemSounds.Asterisk.Play());
        Continuous.Changed += (_, _) => OnUi(DrawContinuous);
        RunControls.Changed += (_, _) => OnUi(Draw);
        // These two are forwarded as raised, with this control as the sender and no dispatch.
        RunControls.VoiceChanged += (_, on) => VoiceChanged?.Invoke(this, on);
        RunControls.RunEnded += (_, _) => RunEnded?.Invoke(this, EventArgs.Empty);
        // The Fix handler stays attached until Dispose. Unloaded only stops the source, and a
        // later Loaded starts it again.
        positions.Fix += OnFix;
        Loaded += OnLoaded;
        Unloaded += (_, _) => positions.Stop();
        // One draw before any event, so every part starts collapsed or filled to match the current
        // guidance.
        Draw();
    }

    /// <summary>The controller the host feeds.</summary>
    public NavController Controller { get; }

    /// <summary>The map, for the host to configure.</summary>
    public SMapView Map { get; }

    /// <summary>The messages, so the host can change one by reassigning a property — usually before the ride starts.</summary>
    public SNavGuidance Guidance { get; }

    /// <summary>The SMap adapter bound to the map.</summary>
    public SNavMapBinding Binding { get; }

    /// <summary>
    /// The voice, or <c>null</c> when the control was built without one and none has been asked for yet.
    /// </summary>
    public SNavSpeaker? Speaker => RunControls.Speaker;

    /// <summary>The strip's models; the host reads them for its own strip or placement.</summary>
    public SNavRunControls RunControls { get; }

    /// <summary>The voice on or off.</summary>
    public bool Voice { get => RunControls.Voice; set => RunControls.Voice = value; }

    /// <summary>Whether the voice toggle button is shown.</summary>
    public bool VoiceButton { get => RunControls.VoiceButton; set => RunControls.VoiceButton = value; }

    /// <summary>Fires when the voice is switched on or off.</summary>
    public event EventHandler<bool>? VoiceChanged;

    /// <summary>The action run by the strip's exit button.</summary>
    public Action? OnExit { get => RunControls.OnExit; set => RunControls.OnExit = value; }

    /// <summary>Fires when the run ends.</summary>
    public event EventHandler? RunEnded;

    /// <summary>
    /// The host's content for the run-ended card, or <c>null</c> for the default text and exit button.
    /// </summary>
    public Func<SNavRunEnded, UIElement>? RunEndedContent
    {
        get => runEndedContent;
        // A change applies from the next showing of the run-ended card, since a shown card is
        // built only once.
        set { runEndedContent = value; RunControls.HasRunEndedContent = value != null; }
    }

    Func<SNavRunEnded, UIElement>? runEndedContent;

    /// <summary>
    /// Builds a voice on request, reusing the speech output once there is one; the continuous run
    /// speaks through the newest voice.
    /// </summary>
    SNavSpeaker? MakeSpeaker()
    {
        // After Dispose no voice is built and callers get null.
        if (disposed) return null;
        // Every speaker built here shares this one speech output.
        speech ??= new SNavWindowsSpeech();
        var speaker = new SNavSpeaker(Controller, speech);
        // The continuous run moves to the newest speaker.
        Continuous.Speaker = speaker;
        return speaker;
    }

    /// <summary>The continuous run.</summary>
    public SNavContinuous Continuous { get; }

    /// <summary>
    /// The host content for the approach panel, shown below the heading and detail, or <c>null</c>
    /// for the panel alone. The redraw asks this only for a stop it has not shown before.
    /// </summary>
    public Func<NavStop, UIElement?>? ApproachContent { get; set; }

    /// <summary>
    /// The host content for each stop in the arrival sheet, or <c>null</c> for the default panel.
    /// Reassign as with <see cref="ApproachContent"/>.
    /// </summary>
    public Func<NavStop, UIElement?>? ArrivalContent { get; set; }

    /// <summary>The sheet's two-step model; the host reads it for its own presentation.</summary>
    public SNavSheetLayout ArrivalSheet { get; } = new();

    /// <summary>
    /// Off by default. On, and once the map is ready, the control drives a
    /// <see cref="SNavOfflineCorridor"/> itself. Switchable whether or not a ride is loaded.
    /// </summary>
    public bool OfflineCorridor
    {
        get => offlineCorridor;
        set
        {
            // Setting the same value again does nothing and raises no CorridorChanged.
            if (offlineCorridor == value) return;
            offlineCorridor = value;
            // With the map not ready yet, OnLoaded starts the corridor once ReadyAsync completes.
            if (value && mapReady && !disposed) StartCorridor();
            else if (!value) StopCorridor();
        }
    }
    bool offlineCorridor;
    bool mapReady;                          // the one signal StartCorridor waits for

    /// <summary>The live corridor while <see cref="OfflineCorridor"/> is on.</summary>
    public SNavOfflineCorridor? Corridor { get; private set; }

    /// <summary>Fires when the corridor starts or stops.</summary>
    public event EventHandler<SNavOfflineCorridor?>? CorridorChanged;

    void StartCorridor()
    {
        // At most one corridor at a time. Both the setter and OnLoaded call this.
        if (Corridor != null) return;
        Corridor = new SNavOfflineCorridor(Controller, new SNavSMapOffline(Map));
        Corridor.Attach();
        CorridorChanged?.Invoke(this, Corridor);
    }

    void StopCorridor()
    {
        if (Corridor == null) return;
        Corridor.Dispose();
        // Cleared before the event, so handlers see Corridor as null.
        Corridor = null;
        CorridorChanged?.Invoke(this, null);
    }

    /// <summary>Internal, for the smoke: the approach card.</summary>
    internal FrameworkElement ApproachCard => approach;

    /// <summary>Internal, for the smoke: the slot whose cache the approach content must survive a redraw in.</summary>
    internal ContentControl ApproachSlot => approachSlot;

    /// <summary>Internal: the strip's parts.</summary>
    internal FrameworkElement PromptPanel => prompt;
    internal Panel PromptChoices => promptChoices;
    internal Border ArrivalPanel => sheet;
    internal Panel ArrivalBody => sheetBody;
    internal Button ArrivalToggle => sheetToggle;

    /// <summary>Internal, for the smoke: the banner's and the card's parts.</summary>
    internal FrameworkElement OfflineTag => bannerOffline;
    internal Panel LaneStrip => laneStrip;
    internal ContentControl LimitSlot => limitSlot;
    internal Panel AlternativeButtons => alternatives;
    internal SNavClock? Clock => clock;
    internal Button VoiceToggle => mute;
    internal Button CloseButton => close;
    internal Border RunEndedPanel => ended;
    internal FrameworkElement BottomCard => card;

    /// <summary>The grip's measured height, or 44 before it has been measured.</summary>
    double HandleHeight => handle.ActualHeight > 0 ? handle.ActualHeight : 44;

    /// <summary>
    /// The height left after the visible top and bottom parts other than the sheet. The map is not
    /// counted because it only fills what remains. For example, with the control at 800, a 120
    /// banner and an 80 card visible, the room is 600. It never goes below 0.
    /// </summary>
    double SheetRoom
    {
        get
        {
            var taken = 0d;
            foreach (var el in new FrameworkElement[] { banner, approach, prompt, offer, alternatives, card, ended })
                if (el.Visibility == Visibility.Visible) taken += el.ActualHeight;
            return Math.Max(0, ActualHeight - taken);
        }
    }

    /// <summary>
    /// Sizes a visible sheet from the space the other visible parts leave, as the sheet model says,
    /// and updates the body and the toggle for the folded state.
    /// </summary>
    void SizeSheet()
    {
        // A hidden sheet is not sized, so the SizeChanged calls made while it is collapsed do
        // nothing.
        if (sheet.Visibility != Visibility.Visible) return;
        sheet.Height = ArrivalSheet.HeightFor(SheetRoom, HandleHeight);
        // a folded sheet shows only its grip
        sheetScroll.Visibility = ArrivalSheet.Folded ? Visibility.Collapsed : Visibility.Visible;
        sheetToggle.Content = ArrivalSheet.Folded ? Continuous.Texts.Expand : Continuous.Texts.Collapse;
        // A folded sheet always keeps its toggle, so it can be unfolded even when the model says
        // it is not foldable.
        sheetToggle.Visibility = ArrivalSheet.Foldable || ArrivalSheet.Folded ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnHandleDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // the toggle's own click is not a drag
        if (e.OriginalSource is DependencyObject d && IsInside(d, sheetToggle)) return;
        // A double click on the handle folds or unfolds instead of dragging.
        if (e.ClickCount == 2)
        {
            if (ArrivalSheet.ToggleFold()) SizeSheet();
            return;
        }
        // only the docked sheet is dragged
        if (ArrivalSheet.Mode != SNavSheetMode.Sheet) return;
        dragFrom = e.GetPosition(this).Y;
        handle.CaptureMouse();
        // Handled, so the press does not bubble on to the map below.
        e.Handled = true;
    }

    void OnHandleMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (dragFrom is not { } from) return;
        var at = e.GetPosition(this).Y;
        // The delta is positive when the pointer moves down. The start point advances only when
        // the model accepts the step, so a refused step is carried into the next delta. For
        // example, from 500 to 510 the delta is 10.
        if (ArrivalSheet.Drag(at - from, SheetRoom, HandleHeight))
        {
            dragFrom = at;
            SizeSheet();
        }
    }

    void OnHandleUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        dragFrom = null;
        // Releasing capture also raises LostMouseCapture, which clears the drag as well.
        handle.ReleaseMouseCapture();
    }

    /// <summary>
    /// Walks the visual parents upward, including d itself, and returns false at the root.
    /// </summary>
    static bool IsInside(DependencyObject d, DependencyObject parent)
    {
        for (var o = d; o != null; o = VisualTreeHelper.GetParent(o))
            if (ReferenceEquals(o, parent)) return true;
        return false;
    }

    void DrawContinuous()
    {
        var c = Continuous;
        var t = c.Texts;
        approach.Visibility = c.ShowApproach ? Visibility.Visible : Visibility.Collapsed;
        if (c.ShowApproach && c.Approach is { } a)
        {
            approachTitle.Text = c.ApproachTitle ?? "";
            approachDetail.Text = c.ApproachDetail ?? "";
            approachToggle.Content = c.ApproachCollapsed ? t.Expand : t.Collapse;
            approachBody.Visibility = c.ApproachCollapsed ? Visibility.Collapsed : Visibility.Visible;
            // The slot is reassigned only when the stop changes, so the host's element is not
            // detached and reattached on every redraw.
            if (drawnApproach != a.Stop.Id)
            {
                drawnApproach = a.Stop.Id;
                // Once per stop: the host's content is asked for once and the element is kept, so
                // it is not rebuilt on every redraw.
                if (!approachElements.TryGetValue(a.Stop.Id, out var element))
                {
                    element = ApproachContent?.Invoke(a.Stop);
                    // only the current stop's content is kept
                    approachElements.Clear();
                    approachElements[a.Stop.Id] = element!;
                }

                approachSlot.Content = element;
            }
        }
        else if (c.Approach == null)
        {
            drawnApproach = null;
            approachSlot.Content = null;
            approachElements.Clear();
        }

        prompt.Visibility = c.ShowPrompt ? Visibility.Visible : Visibility.Collapsed;
        // once per step: the choices are built anew only when the step changes
        var key = c.ShowPrompt ? c.Left.Stop.Id : null;
        if (key != drawnLeft)
        {
            drawnLeft = key;
            promptChoices.Children.Clear();
            if (key != null)
            {
                promptText.Text = c.PromptText ?? "";
                foreach (var choice in c.Choices)
                {
                    var button = new Button { Content = choice.Label, Margin = new(8, 0, 0, 0), Padding = new(10, 4, 10, 4) };
                    // foreach gives each iteration its own choice, so each button chooses its own
                    // entry.
                    button.Click += (_, _) => c.Choose(choice);
                    promptChoices.Children.Add(button);
                }
            }
        }

        var arrival = c.ShowArrival;
        sheet.Visibility = arrival ? Visibility.Visible : Visibility.Collapsed;
        // A host's content per stop, or the default: one panel with Done, Skip and the place's names.
        var at = arrival ? string.Join("|", c.Awaiting.Select(s => s.Id)) : "";
        if (at != drawnArrival)
        {
            drawnArrival = at;
            sheetBody.Children.Clear();
            // The cache drops the stops that are no longer awaited, so a kept element keeps its own state.
            var keepIds = c.Awaiting.Select(s => s.Id).ToHashSet();
            // ToList takes a copy first, because removing from the dictionary while enumerating
            // its Keys would throw.
            foreach (var gone in arrivalElements.Keys.Where(k => !keepIds.Contains(k)).ToList())
                arrivalElements.Remove(gone);
            // The default panel covers the whole place, is not cached and is rebuilt on every
            // change of the awaited stops.
            if (arrival && ArrivalContent == null) sheetBody.Children.Add(DefaultArrival(c.Awaiting));
            else if (arrival)
            {
                foreach (var stop in c.Awaiting)
                {
                    if (!arrivalElements.TryGetValue(stop.Id, out var element))
                    {
                        // The host is asked once per stop for as long as that stop stays awaited.
                        // The element it returns, even null, is kept.
                        element = ArrivalContent!(stop);
                        arrivalElements[stop.Id] = element!;
                    }

                    // One parent at a time: detach the element from a previous panel first.
                    if (element is not null)
                    {
                        // A WPF element can have only one parent panel, and adding it to a second
                        // one throws. sheetBody was just cleared, so this detaches it only from
                        // some other panel.
                        if (element is FrameworkElement f && f.Parent is Panel p)
                            p.Children.Remove(element);
                        sheetBody.Children.Add(element);
                    }
                }
            }
        }

        if (arrival)
        {
            sheetTitle.Text = c.ArrivalTitle ?? "";
            // a newly shown sheet opens unfolded
            if (!sheetShown) ArrivalSheet.Unfold();
            // The parts just shown or collapsed must be measured before SheetRoom reads their
            // ActualHeight.
            UpdateLayout();      // the room for the sheet is measured from the current layout
            SizeSheet();
        }

        sheetShown = arrival;
    }

    /// <summary>
    /// The arrival sheet's default for a shared place: one panel — the names, Done and Skip — whose
    /// Done completes the whole place.
    /// </summary>
    UIElement DefaultArrival(IReadOnlyList<NavStop> place)
    {
        var t = Continuous.Texts;
        var panel = new DockPanel { Margin = new(0, 6, 0, 6) };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // a single click: the sheet is its own decision
        var done = new Button { Content = t.Done, Padding = new(12, 4, 12, 4) };
        var skip = new Button { Content = t.Skip, Padding = new(12, 4, 12, 4), Margin = new(8, 0, 0, 0) };
        // Done completes the whole place rather than a single stop.
        done.Click += (_, _) => Continuous.CompletePlace();
        skip.Click += (_, _) => Continuous.SkipPlace(null);
        buttons.Children.Add(done);
        buttons.Children.Add(skip);
        DockPanel.SetDock(buttons, Dock.Right);
        panel.Children.Add(buttons);
        // The orders are summed over all the place's stops, and the count is appended only when it
        // is above 0. For example, stops with 2 and 1 orders give t.Orders(3).
        var orders = place.Sum(s => s.OrderIds.Count);
        panel.Children.Add(new TextBlock
        {
            Text = string.Join(", ", place.Select(Continuous.StopLabel)) + (orders > 0 ? " · " + t.Orders(orders) : ""),
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>
    /// Loaded can fire again after the control is re-added to a tree. The clock is built only the
    /// first time, while the position source is restarted on each Loaded.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (disposed) return;

        // the motion clock has to be in place before the position source's first tick
        if (clock == null)
        {
            clock = new SNavClock(Controller, motion);
        }

        positions.Start();
        try
        {
            // The awaits resume on the dispatcher, so the fields below are touched on the UI
            // thread.
            await Map.ReadyAsync();
            // Dispose may have run during the await, so the adapter is not attached afterwards.
            if (!disposed) await Binding.AttachAsync();
            mapReady = true;
            if (offlineCorridor && !disposed) StartCorridor();
        }
        catch (SMapException)
        {
            // no map, no adapter, no center following; the card still works
        }
    }

    /// <summary>
    /// Fixes may arrive off the UI thread. The controller is always updated through OnUi.
    /// </summary>
    void OnFix(object? sender, NavFix fix)
        => OnUi(() => Controller.Update(fix));

    void OnUi(Action a)
    {
        if (disposed) return; // a fix that was about to be dispatched when Dispose ran
        // On the UI thread the action runs at once, in order with its caller. Otherwise it is
        // queued without waiting.
        if (Dispatcher.CheckAccess()) a();
        else Dispatcher.BeginInvoke(a);
    }

    void Draw()
    {
        var g = Guidance;
        var t = g.Texts;
        banner.Visibility = g.ShowBanner ? Visibility.Visible : Visibility.Collapsed;
        bannerText.Text = g.Banner;
        // the offline tag: shown only while there is an offline text
        bannerOfflineText.Text = g.OfflineText ?? "";
        bannerOffline.Visibility = g.OfflineText == null ? Visibility.Collapsed : Visibility.Visible;
        // the return arrow, turned to the angle guidance gives
        returnArrow.Visibility = g.ReturnArrowDeg == null ? Visibility.Collapsed : Visibility.Visible;
        ((RotateTransform)returnArrow.RenderTransform).Angle = g.ReturnArrowDeg ?? 0;
        exitText.Text = g.ExitNumber ?? "";
        exitBadge.Visibility = g.ExitNumber == null ? Visibility.Collapsed : Visibility.Visible;
        // TOWARD: a secondary line inside the banner
        toward.Text = g.Toward ?? "";
        toward.Visibility = g.Toward == null ? Visibility.Collapsed : Visibility.Visible;
        DrawLanes(g.Lanes);
        DrawAlternatives(g);
        bannerDistance.Text = g.BannerDistance ?? "";
        bannerDistance.Visibility = g.BannerDistance == null ? Visibility.Collapsed : Visibility.Visible;
        offer.Visibility = g.Offer == null ? Visibility.Collapsed : Visibility.Visible;
        offerText.Text = g.OfferText ?? "";
        take.Content = t.Take;
        keep.Content = t.Keep;

        // the badge is rebuilt only when the limit changes, not on every redraw
        var limit = g.SpeedLimit;
        if (limit != drawnLimit)
        {
            drawnLimit = limit;
            limitSlot.Content = limit == null ? null : LimitBadge(limit, t);
        }

        limitSlot.Visibility = limit == null ? Visibility.Collapsed : Visibility.Visible;

        var rc = RunControls;
        // The card also shows for free drive, for a speed limit alone, or for the controls alone.
        card.Visibility = g.ShowCard || g.FreeDrive || limit != null || rc.ShowControlsAlone ? Visibility.Visible : Visibility.Collapsed;
        if (g.FreeDrive)
        {
            // between rides only the free-drive line is shown
            eta.Text = g.FreeDriveText ?? "";
            left.Text = "";
            stop.Text = "";
            stopsLeft.Text = "";
        }
        else if (!g.ShowCard)
        {
            // the last ride's text must not remain once the card has nothing to show
            eta.Text = left.Text = stop.Text = stopsLeft.Text = "";
        }

        // This runs after the free-drive branch, so with both flags set the ride texts win.
        if (g.ShowCard)
        {
            eta.Text = g.EtaText ?? "";
            left.Text = g.LeftText ?? "";
            stop.Text = g.StopText ?? "";
            stopsLeft.Text = g.StopsLeftText;
        }

        // the voice toggle shows its state in text, since there is no icon asset
        mute.Content = rc.VoiceButtonLabel;
        // The screen-reader name is set from the same label, so it always follows the state.
        System.Windows.Automation.AutomationProperties.SetName(mute, rc.VoiceButtonLabel);          // the spoken word is the state, the visible text is the same text
        mute.Visibility = rc.VoiceButton ? Visibility.Visible : Visibility.Collapsed;
        close.Content = rc.ExitLabel;
        System.Windows.Automation.AutomationProperties.SetName(close, rc.ExitLabel);
        close.Visibility = rc.ShowExit ? Visibility.Visible : Visibility.Collapsed;
        DrawRunEnded(rc);
    }

    void DrawRunEnded(SNavRunControls rc)
    {
        var shown = rc.ShowRunEnded;
        ended.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Hiding drops the built child, so the next showing picks up the current content and
        // labels.
        if (!shown) { if (endedDrawn) ended.Child = null; endedDrawn = false; return; }
        // While the card stays shown it is not rebuilt, so a label change made now is not drawn.
        if (endedDrawn) return;
        endedDrawn = true;
        // the host paints the whole card
        if (runEndedContent != null) { ended.Child = runEndedContent(rc.Run); return; }
        // the default: the run-ended text and an exit button
        var panel = new DockPanel();
        var exit = new Button { Content = rc.ExitLabel, Padding = new(12, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
        exit.Click += (_, _) => RunControls.Exit();
        DockPanel.SetDock(exit, Dock.Right);
        panel.Children.Add(exit);
        panel.Children.Add(new TextBlock
        {
            Text = rc.RunEndedText,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        });
        ended.Child = panel;
    }

    /// <summary>
    /// The speed-limit badge: a rectangular sign where the limit is in miles, a red ring otherwise.
    /// </summary>
    internal static FrameworkElement LimitBadge(SNavSpeedLimitBadge b, SNavTexts t)
    {
        // white digits on red while speeding, black on white otherwise
        var digits = b.Speeding ? Brushes.White : Brushes.Black;
        FrameworkElement element;
        if (b.Miles)
        {
            var stack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = t.SpeedLimitSign, FontSize = 8, FontWeight = FontWeights.Bold, Foreground = digits,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 48
            });
            stack.Children.Add(new TextBlock
            {
                Text = b.Value, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = digits,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
            // MinWidth 48 matches the sign text's MaxWidth, so the wrapped heading never outgrows
            // the sign.
            var rect = new Border { MinWidth = 48, Background = b.Speeding ? LimitRed : Brushes.White,
                BorderBrush = Brushes.Black, BorderThickness = new(2), CornerRadius = new(4), Padding = new(3) };
            rect.Child = stack;
            element = rect;
        }
        else
        {
            var grid = new Grid { Width = 52, Height = 52 };
            grid.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Fill = b.Speeding ? LimitRed : Brushes.White, Stroke = LimitRed, StrokeThickness = 6
            });
            grid.Children.Add(new TextBlock
            {
                Text = b.Value, FontSize = b.Value.Length > 2 ? 17 : 21, FontWeight = FontWeights.Bold,
                Foreground = digits, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            element = grid;
        }
        element.ToolTip = t.SpeedLimit;
        System.Windows.Automation.AutomationProperties.SetName(element, t.SpeedLimit + " " + b.Value);
        return element;
    }

    /// <summary>
    /// Static initializers run in text order, but this brush is used only in method bodies that run
    /// after the type is initialised, so declaring it here is enough.
    /// </summary>
    static readonly Brush LimitRed = Frozen((Color)ColorConverter.ConvertFromString("#d32f2f")!);

    /// <summary>The strip: one arrow per lane, the recommended ones white and the rest dimmed.</summary>
    void DrawLanes(IReadOnlyList<NavLane>? lanes)
    {
        // Each lane is keyed by its arrow kind and highlight, for example "3+,0-". Null and an
        // empty list both give "". Since "" matches the initial drawnLanes, a null draw at the
        // start changes nothing and the strip stays collapsed.
        var key = lanes == null ? "" : string.Join(",", lanes.Select(l => (int)l.Arrow + (l.Highlighted ? "+" : "-")));
        // rebuilt only when the lanes change, not on every redraw
        if (key == drawnLanes) return;
        drawnLanes = key;
        laneStrip.Children.Clear();
        laneStrip.Visibility = lanes is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (lanes == null) return;
        foreach (var lane in lanes)
        {
            // A U-turn gets its own glyph and is not rotated. Every other lane rotates the up
            // arrow by its angle.
            var uturn = lane.Arrow == NavLaneArrow.UTurn;
            var glyph = new TextBlock
            {
                Text = uturn ? "↶" : "↑", FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = lane.Highlighted ? Brushes.White : DimLane,
                RenderTransformOrigin = new(0.5, 0.5),
                RenderTransform = new RotateTransform(uturn ? 0 : lane.ArrowAngle),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            laneStrip.Children.Add(new Border
            {
                Width = 34,
                Height = 34,
                Margin = new(0, 0, 4, 0),
                BorderBrush = lane.Highlighted ? Brushes.White : DimLane,
                BorderThickness = new(0, 0, 0, 3),
                Child = glyph
            });
        }
    }

    /// <summary>The alternatives row: one button per alternative route.</summary>
    void DrawAlternatives(SNavGuidance g)
    {
        var all = g.Alternatives;
        // Labels are part of the key, so a relabelled alternative rebuilds its button.
        var key = string.Join(",", all.Select(a => a.Index + ":" + g.AlternativeLabel(a)));
        alternatives.Visibility = all.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (key == drawnAlternatives) return;
        drawnAlternatives = key;
        alternatives.Children.Clear();
        foreach (var a in all)
        {
            var button = new Button { Content = g.AlternativeLabel(a), Margin = new(14, 6, 0, 6), Padding = new(10, 4, 10, 4) };
            // Each button captures its own alternative from its iteration.
            button.Click += (_, _) => g.Choose(a);
            alternatives.Children.Add(button);
        }
    }

    /// <summary>
    /// A frozen brush is read-only and usable from any thread, which is why the static brushes can
    /// be shared.
    /// </summary>
    static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    static readonly Brush ExitBrush = Frozen(Color.FromRgb(27, 94, 32));   // the green exit badge
    static readonly Brush OfflineBrush = Frozen(Color.FromRgb(241, 108, 36)); // the offline tag
    static readonly Brush DimLane = Frozen(Color.FromArgb(115, 255, 255, 255));

    public void Dispose()
    {
        if (disposed) return;
        // Set first, so any OnUi call made from here on does nothing.
        disposed = true;
        // The source is detached and stopped first, so no new fix reaches the controller during
        // teardown.
        positions.Fix -= OnFix;
        positions.Stop();
        // The clock is built on motion, so it goes first.
        clock?.Dispose();
        motion.Dispose();
        // The corridor and the binding are built on the map, so they go before Map.
        StopCorridor();
        Binding.Dispose();
        Continuous.Dispose();
        RunControls.Dispose();
        // The speaker goes before the speech output that all speakers share.
        Speaker?.Dispose();
        speech?.Dispose();
        Guidance.Dispose();
        Map.Dispose();
        GC.SuppressFinalize(this);
    }
}
