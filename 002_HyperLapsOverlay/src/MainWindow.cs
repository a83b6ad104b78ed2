/*
 * Draws live driving data as movable widgets over the primary screen and hides them whenever no
 * usable telemetry is in force. Packets from TelemetryPipeClient go into one pending slot and are
 * applied on the dispatcher: UpdateWidgets writes values into the controls and ApplyVisibility
 * decides from the packet's flags which widgets, and the window itself, are shown. Commands from
 * OverlayCommandClient switch edit mode, where click-through is turned off and widgets can be
 * dragged; leaving it writes their canvas positions to a JSON layout file, which is read once when
 * the window is built. Both clients start after the window handle exists and are disposed when the
 * window closes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

using HyperLapsOverlay.Controls;
using HyperLapsOverlay.Models;
using HyperLapsOverlay.Services;

namespace HyperLapsOverlay;

/// <summary>
/// A borderless, transparent, topmost window over the primary screen that holds the widgets on a
/// canvas at the layout's positions. Telemetry and commands arrive on the pipe clients' worker
/// threads and are handed to the dispatcher. Outside edit mode every click passes through.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Extended-style index and bit for SetClickThrough; because AllowsTransparency makes the
    /// window layered, setting this bit lets mouse input fall through to whatever lies beneath.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;

    private const double WIDGET_WIDTH = 260;
    private const double TRACK_MAP_SIZE = 300;
    private const double RPM_BAR_WIDTH = 180;
    /// <summary>
    /// Largest sideways shift of the steering marker from the centre of its track; UpdateWidgets
    /// maps steering -1..1 onto -120..+120, so 0.5 moves it 60 to the right.
    /// </summary>
    private const double STEERING_TRAVEL = 120;

    private static readonly Brush PanelBrush =
        new SolidColorBrush(Color.FromArgb(150, 10, 12, 16));

    private static readonly Brush BarTrackBrush =
        new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));

    private static readonly Brush RpmBrush =
        new SolidColorBrush(Color.FromRgb(255, 220, 0));

    private static readonly Brush EditBrush =
        new SolidColorBrush(Color.FromArgb(60, 95, 175, 255));

    private static readonly Brush EditBorderBrush =
        new SolidColorBrush(Color.FromRgb(95, 175, 255));

    /// <summary>
    /// The file OverlayProcessManager deletes to reset the layout while the overlay is closed.
    /// </summary>
    private static readonly string LayoutPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HyperLap",
        "OverlayLayout.json");

    private readonly TelemetryPipeClient telemetryClient = new();
    private readonly OverlayCommandClient commandClient = new();

    private readonly Canvas canvas = new();

    /// <summary>
    /// Shared by every widget, so one packet's scale resizes them all from their top-left corner.
    /// </summary>
    private readonly ScaleTransform widgetScale = new(1, 1);

    private readonly InputHistoryGraph pedalGraph = new() { Width = WIDGET_WIDTH, Height = 70 };
    private readonly TrackMapControl trackMap =
        new() { Width = TRACK_MAP_SIZE, Height = TRACK_MAP_SIZE };
    /// <summary>
    /// The steering marker's RenderTransform; UpdateWidgets only changes its X.
    /// </summary>
    private readonly TranslateTransform steeringOffset = new();
    private readonly TextBlock gearText = CreateText(40, FontWeights.Bold);
    private readonly Border rpmFill =
        new() { Height = 6, Background = RpmBrush, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock rpmText = CreateText(13, FontWeights.Normal);
    private readonly TextBlock speedText = CreateText(18, FontWeights.Bold);
    /// <summary>
    /// Holds the rpm bar and rpm text, so ApplyVisibility can hide them together with the gear
    /// while the speed text stays.
    /// </summary>
    private readonly StackPanel rpmPart = new();
    /// <summary>
    /// Filled by CreateTyres; index 0..3 is FL, FR, RL, RR, the order UpdateWidgets passes to
    /// SetTyre.
    /// </summary>
    private readonly TextBlock[] tyreTexts = new TextBlock[4];
    private readonly TextBlock compoundText = CreateText(12, FontWeights.Normal);

    /// <summary>
    /// The outer Borders made by AddWidget; these are what is dragged, placed from the layout and
    /// shown or collapsed.
    /// </summary>
    private readonly Border pedalsWidget;
    private readonly Border steeringWidget;
    private readonly Border gearWidget;
    private readonly Border trackMapWidget;
    private readonly Border tyresWidget;

    /// <summary>
    /// Runs as a field initializer, before the constructor body, so PlaceWidgets already has the
    /// saved or default positions.
    /// </summary>
    private OverlayLayoutSettings layout = LoadLayout();

    /// <summary>
    /// The packet in force; null until the first packet and again once the app disconnects.
    /// </summary>
    private OverlayTelemetryData? latest;

    /// <summary>
    /// The newest packet not yet applied; a packet that arrives before the dispatcher got to the
    /// previous one replaces it, so the UI never falls behind the pipe.
    /// </summary>
    private OverlayTelemetryData? pending;

    private bool editMode;

    /// <summary>
    /// Set only between a mouse-down on a widget in edit mode and the release or end of edit mode.
    /// </summary>
    private Border? dragWidget;
    /// <summary>
    /// Pointer's distance from the dragged widget's top-left corner, kept so the widget does not
    /// jump: a widget at (100, 50) grabbed at (130, 60) gives (30, 10), and a pointer at (200, 200)
    /// then puts it at (170, 190).
    /// </summary>
    private Point dragOffset;

    public MainWindow()
    {
        Title = "HyperLapsOverlay";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing the window does not take focus away from the application in front.
        ShowActivated = false;
        Left = 0;
        Top = 0;
        // Covers only the primary screen, in device-independent units.
        Width = SystemParameters.PrimaryScreenWidth;
        Height = SystemParameters.PrimaryScreenHeight;
        FontFamily = new FontFamily("Segoe UI");
        Foreground = Brushes.White;
        Content = canvas;

        // Canvas draws later children on top, so this order decides which widget covers another;
        // the pedal graph and track map get no panel background.
        pedalsWidget = AddWidget(pedalGraph);
        steeringWidget = AddWidget(CreatePanel(CreateSteering()));
        gearWidget = AddWidget(CreatePanel(CreateGearRpm()));
        trackMapWidget = AddWidget(trackMap);
        tyresWidget = AddWidget(CreatePanel(CreateTyres()));

        PlaceWidgets();
        // Gives every control its empty-packet content and leaves latest null.
        ClearWidgets();

        telemetryClient.TelemetryReceived += HandleTelemetry;
        telemetryClient.ConnectionChanged += HandleConnectionChanged;
        // Each command is queued on the dispatcher on its own, so unlike telemetry none is
        // dropped.
        commandClient.CommandReceived +=
            command => Dispatcher.InvokeAsync(() => HandleCommand(command));
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The clients start once the window handle exists, so the first command can already
        // change the click-through style.
        SetClickThrough(true);
        telemetryClient.Start();
        commandClient.Start();
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // Run shows the window; it stays hidden until a packet says the overlay is enabled.
        ApplyVisibility();
    }

    /// <summary>
    /// The clients are stopped before WPF finishes closing, so no event arrives for a closed
    /// window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        telemetryClient.Dispose();
        commandClient.Dispose();

        base.OnClosed(e);
    }

    private void HandleTelemetry(OverlayTelemetryData data)
    {
        // Only the packet that finds no other one waiting posts an apply; that apply takes
        // whichever packet is newest by then.
        if (Interlocked.Exchange(ref pending, data) is null)
        {
            // If packets A and B arrive before the dispatcher runs, A posts the apply, B finds A
            // waiting and only replaces it, and the apply shows B.
            Dispatcher.InvokeAsync(ApplyPending);
        }
    }

    private void HandleConnectionChanged(bool connected)
    {
        if (!connected)
        {
            // Only a disconnect needs work here; after a reconnect the next packet fills the
            // widgets again.
            Dispatcher.InvokeAsync(ClearWidgets);
        }
    }

    private void ApplyPending()
    {
        // Taking and clearing the slot in one step lets the next packet post a fresh apply.
        var data = Interlocked.Exchange(ref pending, null);

        if (data is null)
        {
            return;
        }

        latest = data;
        UpdateWidgets(data);
        ApplyVisibility();
    }

    /// <summary>
    /// Drops the packet in force and empties every widget; the window hides unless in edit mode.
    /// </summary>
    private void ClearWidgets()
    {
        // UpdateWidgets with a default packet resets texts, bars and marker; the graph and map are
        // cleared after it so the sample it just added is dropped too.
        UpdateWidgets(new OverlayTelemetryData());
        pedalGraph.Clear();
        trackMap.Clear();

        // With no packet in force ApplyVisibility hides everything outside edit mode.
        latest = null;
        ApplyVisibility();
    }

    private void UpdateWidgets(OverlayTelemetryData data)
    {
        // One sample per packet, so the graph's history advances with packets rather than with
        // time.
        pedalGraph.AddSample(data.Throttle, data.Brake);
        trackMap.SetTelemetry(data);

        steeringOffset.X = Math.Clamp(data.Steering, -1, 1) * STEERING_TRAVEL;

        gearText.Text = data.GearText;

        // A MaxRpm of zero or less gives an empty bar instead of a division by zero; 6000 of 8000
        // rpm gives 0.75 * 180 = 135, and rpm past the maximum is clamped to the full 180.
        rpmFill.Width = data.MaxRpm > 0
            ? Math.Clamp(data.Rpm / data.MaxRpm, 0, 1) * RPM_BAR_WIDTH
            : 0;
        // Invariant formatting keeps the text independent of the machine's culture; the 0 format
        // rounds to a whole number.
        rpmText.Text = FormattableString.Invariant($"{data.Rpm:0} rpm");
        speedText.Text = FormattableString.Invariant($"{data.SpeedKmh:0} km/h");

        SetTyre(0, "FL", data.TyreFlTempC, data.TyreFlPressurePsi);
        SetTyre(1, "FR", data.TyreFrTempC, data.TyreFrPressurePsi);
        SetTyre(2, "RL", data.TyreRlTempC, data.TyreRlPressurePsi);
        SetTyre(3, "RR", data.TyreRrTempC, data.TyreRrPressurePsi);
        compoundText.Text = $"F {data.FrontTyreCompound}   R {data.RearTyreCompound}";
    }

    private void SetTyre(int index, string name, float temperatureC, float pressurePsi)
    {
        // Temperature on the first line, pressure with one decimal on the second: 85.4 and 27.66
        // give "FL  85°C" over "27.7 psi".
        tyreTexts[index].Text =
            FormattableString.Invariant($"{name}  {temperatureC:0}°C\n{pressurePsi:0.0} psi");
    }

    /// <summary>
    /// Applies the packet's flags, opacity and scale. Edit mode shows every widget, with or
    /// without telemetry, so each one can be placed.
    /// </summary>
    private void ApplyVisibility()
    {
        var data = latest;

        // A property pattern is false for null, so with no packet each widget is shown only in
        // edit mode.
        SetShown(
            pedalsWidget,
            editMode || data is { SessionActive: true, PedalsEnabled: true });
        SetShown(
            steeringWidget,
            editMode || data is { SessionActive: true, SteeringEnabled: true });
        // The panel appears when either part is enabled; the lines below then collapse the
        // disabled part inside it, and they need no SessionActive check because the panel already
        // hides.
        SetShown(
            gearWidget,
            editMode ||
            (data is { SessionActive: true } && (data.GearRpmEnabled || data.SpeedEnabled)));
        SetShown(gearText, editMode || data is { GearRpmEnabled: true });
        SetShown(rpmPart, editMode || data is { GearRpmEnabled: true });
        SetShown(speedText, editMode || data is { SpeedEnabled: true });
        SetShown(
            trackMapWidget,
            editMode || data is { SessionActive: true, TrackMapAvailable: true });
        SetShown(
            tyresWidget,
            editMode || data is { SessionActive: true, TyresEnabled: true, TyresAvailable: true });

        // The app keeps opacity within 0.1..1 and scale within 0.5..2.
        canvas.Opacity = data is null ? 1 : data.OverlayOpacity;
        widgetScale.ScaleX = data is null ? 1 : data.OverlayScale;
        // Y follows X so widgets scale evenly; at 1.5 the 260-wide pedal graph draws 390 wide.
        widgetScale.ScaleY = widgetScale.ScaleX;

        // Edit mode keeps the window up even when no packet is in force or the overlay is
        // disabled.
        Visibility = editMode || data is { OverlayEnabled: true }
            ? Visibility.Visible
            : Visibility.Hidden;
    }

    private static void SetShown(UIElement element, bool shown)
    {
        // Collapsed rather than Hidden, so a hidden part takes no room and its panel shrinks.
        element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HandleCommand(string command)
    {
        // Any other command text is ignored.
        switch (command)
        {
            case "ENTER_EDIT_MODE":
                SetEditMode(true);
                break;

            case "EXIT_EDIT_MODE":
                SetEditMode(false);
                // Positions are saved only when edit mode ends, so they reflect every drag made
                // during it.
                SaveLayout();
                break;

            case "RESET_LAYOUT":
                // Default positions are placed and saved first; SetEditMode then ends any drag
                // still in progress.
                layout = new OverlayLayoutSettings();
                PlaceWidgets();
                SaveLayout();
                SetEditMode(false);
                break;
        }
    }

    private void SetEditMode(bool enabled)
    {
        editMode = enabled;

        if (!enabled)
        {
            // Leaving edit mode mid-drag releases the mouse capture so the widget stops following
            // the pointer.
            EndDrag();
        }

        // Click-through is off only in edit mode, so the widgets can receive the mouse.
        SetClickThrough(!enabled);

        foreach (var widget in canvas.Children.OfType<Border>())
        {
            // A background makes the whole widget hit-testable, including the see-through map.
            widget.Background = enabled ? EditBrush : null;
            // AddWidget gives each outer Border a 1-pixel thickness, so this brush outlines the
            // widget only while editing.
            widget.BorderBrush = enabled ? EditBorderBrush : null;
            widget.Cursor = enabled ? Cursors.SizeAll : null;
        }

        ApplyVisibility();
    }

    private void PlaceWidgets()
    {
        Place(pedalsWidget, layout.PedalsLeft, layout.PedalsTop);
        Place(steeringWidget, layout.SteeringLeft, layout.SteeringTop);
        Place(gearWidget, layout.GearLeft, layout.GearTop);
        Place(trackMapWidget, layout.TrackMapLeft, layout.TrackMapTop);
        Place(tyresWidget, layout.TyresLeft, layout.TyresTop);
    }

    private static void Place(UIElement widget, double left, double top)
    {
        Canvas.SetLeft(widget, left);
        Canvas.SetTop(widget, top);
    }

    /// <summary>
    /// An exception of any kind, such as malformed JSON, gives default positions, and a file
    /// holding JSON null does too.
    /// </summary>
    private static OverlayLayoutSettings LoadLayout()
    {
        try
        {
            if (File.Exists(LayoutPath))
            {
                var json = File.ReadAllText(LayoutPath);

                return JsonSerializer.Deserialize<OverlayLayoutSettings>(json)
                    ?? new OverlayLayoutSettings();
            }
        }
        catch
        {
            // An unreadable file falls back to the default positions.
        }

        return new OverlayLayoutSettings();
    }

    private void SaveLayout()
    {
        // Positions are read back from the canvas, where drags and PlaceWidgets put them.
        layout.PedalsLeft = Canvas.GetLeft(pedalsWidget);
        layout.PedalsTop = Canvas.GetTop(pedalsWidget);
        layout.SteeringLeft = Canvas.GetLeft(steeringWidget);
        layout.SteeringTop = Canvas.GetTop(steeringWidget);
        layout.GearLeft = Canvas.GetLeft(gearWidget);
        layout.GearTop = Canvas.GetTop(gearWidget);
        layout.TrackMapLeft = Canvas.GetLeft(trackMapWidget);
        layout.TrackMapTop = Canvas.GetTop(trackMapWidget);
        layout.TyresLeft = Canvas.GetLeft(tyresWidget);
        layout.TyresTop = Canvas.GetTop(tyresWidget);

        // Records the screen the positions were made on.
        layout.ScreenWidth = Width;
        layout.ScreenHeight = Height;

        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(LayoutPath, JsonSerializer.Serialize(layout, options));
        }
        catch
        {
            // Saving is best effort; the layout stays in use until the overlay closes.
        }
    }

    private void HandleWidgetMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!editMode || sender is not Border widget)
        {
            return;
        }

        // Canvas coordinates, the same space as Canvas.Left and Top, so the offset can be applied
        // to them directly.
        var pointer = e.GetPosition(canvas);
        dragOffset = new Point(
            pointer.X - Canvas.GetLeft(widget),
            pointer.Y - Canvas.GetTop(widget));
        dragWidget = widget;
        // Capture keeps MouseMove and MouseLeftButtonUp coming to this widget even when a fast
        // move leaves it.
        widget.CaptureMouse();
        // Marks the press as handled so it does not bubble further up the tree.
        e.Handled = true;
    }

    private void HandleWidgetMouseMove(object sender, MouseEventArgs e)
    {
        // Only the widget that took the press moves.
        if (dragWidget is null || sender != dragWidget)
        {
            return;
        }

        var pointer = e.GetPosition(canvas);
        Place(dragWidget, pointer.X - dragOffset.X, pointer.Y - dragOffset.Y);
    }

    private void HandleWidgetMouseUp(object sender, MouseButtonEventArgs e)
    {
        EndDrag();
    }

    private void EndDrag()
    {
        // Cleared before the release, which raises LostMouseCapture on the widget.
        var widget = dragWidget;
        dragWidget = null;
        widget?.ReleaseMouseCapture();
    }

    private void SetClickThrough(bool enabled)
    {
        var handle = new WindowInteropHelper(this).Handle;

        // Before the window handle exists there is nothing to change.
        if (handle == IntPtr.Zero)
        {
            return;
        }

        // Read-modify-write keeps the other extended bits, such as the layered style, as they are.
        var style = GetWindowLong(handle, GWL_EXSTYLE);

        SetWindowLong(
            handle,
            GWL_EXSTYLE,
            enabled ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private Border AddWidget(UIElement content)
    {
        // The shared widgetScale is each widget's RenderTransform, so scaling changes how it is
        // drawn but not its Canvas.Left and Top.
        var widget = new Border
        {
            Child = content,
            BorderThickness = new Thickness(1),
            RenderTransform = widgetScale
        };

        widget.MouseLeftButtonDown += HandleWidgetMouseDown;
        widget.MouseMove += HandleWidgetMouseMove;
        widget.MouseLeftButtonUp += HandleWidgetMouseUp;

        canvas.Children.Add(widget);

        return widget;
    }

    /// <summary>
    /// The 244-wide track and the marker are both centred in the grid, so a zero offset puts the
    /// marker in the middle.
    /// </summary>
    private UIElement CreateSteering()
    {
        var track = new Border
        {
            Width = WIDGET_WIDTH - 16,
            Height = 4,
            Background = BarTrackBrush
        };

        var marker = new Border
        {
            Width = 8,
            Height = 18,
            CornerRadius = new CornerRadius(2),
            Background = Brushes.White,
            RenderTransform = steeringOffset
        };

        var grid = new Grid();
        grid.Children.Add(track);
        grid.Children.Add(marker);

        return grid;
    }

    private UIElement CreateGearRpm()
    {
        gearText.Width = 50;
        gearText.TextAlignment = TextAlignment.Center;
        gearText.VerticalAlignment = VerticalAlignment.Center;

        // The track takes its height from the 6-pixel fill, which is left-aligned so it grows from
        // the left edge as the rpm rises.
        var rpmTrack = new Border
        {
            Width = RPM_BAR_WIDTH,
            Background = BarTrackBrush,
            Child = rpmFill,
            Margin = new Thickness(0, 4, 0, 2)
        };

        rpmPart.Children.Add(rpmTrack);
        rpmPart.Children.Add(rpmText);

        var details = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        details.Children.Add(rpmPart);
        details.Children.Add(speedText);

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Width = WIDGET_WIDTH - 16
        };
        row.Children.Add(gearText);
        row.Children.Add(details);

        return row;
    }

    private UIElement CreateTyres()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());

        for (var i = 0; i < tyreTexts.Length; i++)
        {
            // FL, FR on the first row; RL, RR on the second.
            tyreTexts[i] = CreateText(13, FontWeights.Normal);
            tyreTexts[i].Margin = new Thickness(0, 0, 0, 6);
            // i % 2 picks the column and i / 2 the row, so index 2 lands in column 0 of row 1.
            Grid.SetColumn(tyreTexts[i], i % 2);
            Grid.SetRow(tyreTexts[i], i / 2);
            grid.Children.Add(tyreTexts[i]);
        }

        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(compoundText);

        return stack;
    }

    private static Border CreatePanel(UIElement content)
    {
        return new Border
        {
            Background = PanelBrush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Child = content
        };
    }

    private static TextBlock CreateText(double fontSize, FontWeight weight)
    {
        return new TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight
        };
    }
}
