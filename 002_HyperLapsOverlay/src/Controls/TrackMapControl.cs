/*
 * Renders a top-down track map, scaled to fit the element, with colored and numbered vehicle
 * markers. SetTelemetry replaces the track outlines when the payload carries them, recomputes
 * world bounds and drops cached geometry. It then updates each vehicle's target position and
 * removes vehicles absent from the payload. A per-frame handler, hooked on Loaded and removed on
 * Unloaded, eases each marker toward its target and asks for a redraw only when something moved.
 * OnRender lazily rebuilds frozen track geometry, draws the main and pit outlines, then draws
 * markers on top, with every coordinate mapped through WorldToMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using HyperLapsOverlay.Models;

namespace HyperLapsOverlay.Controls;

public sealed class TrackMapControl : FrameworkElement
{
    private const double PADDING = 14.0;
    private const double MAIN_TRACK_WIDTH = 3.0;
    private const double PIT_TRACK_WIDTH = 1.6;
    private const double VEHICLE_RADIUS = 9.0;
    private const double PLAYER_RADIUS = 10.5;
    private const double POSITION_FONT_SIZE = 10.5;
    /// <summary>
    /// Rate constant of the exponential easing; at 60 fps (delta ≈ 0.0167 s) a marker covers 1 −
    /// e^(−0.3) ≈ 26% of its remaining gap each frame.
    /// </summary>
    private const double SMOOTHING_SPEED = 18.0;
    /// <summary>
    /// When the gap between current and target position, in world X/Z units, exceeds this, the
    /// marker jumps straight to the target instead of sliding across the map.
    /// </summary>
    private const double TELEPORT_DISTANCE_METERS = 250.0;

    /// <summary>
    /// Frozen brushes cannot be modified, so these static instances can be shared by every control.
    /// </summary>
    private static readonly Brush MainTrackBrush = FreezeBrush(Color.FromRgb(238, 244, 250));
    private static readonly Brush PitTrackBrush = FreezeBrush(Color.FromRgb(95, 175, 255));
    private static readonly Brush PlayerBrush = FreezeBrush(Color.FromRgb(255, 220, 0));
    private static readonly Brush Gt3Brush = FreezeBrush(Color.FromRgb(34, 230, 107));
    private static readonly Brush Lmp3Brush = FreezeBrush(Color.FromRgb(40, 130, 255));
    private static readonly Brush Lmp2Brush = FreezeBrush(Color.FromRgb(165, 70, 255));
    private static readonly Brush HypercarBrush = FreezeBrush(Color.FromRgb(255, 48, 69));
    private static readonly Brush GteBrush = FreezeBrush(Color.FromRgb(255, 155, 30));
    private static readonly Brush UnknownBrush = FreezeBrush(Color.FromRgb(180, 180, 180));
    private static readonly Brush WhiteTextBrush = Brushes.White;
    private static readonly Brush BlackTextBrush = Brushes.Black;

    private OverlayTrackPointData[] mainTrackPoints = Array.Empty<OverlayTrackPointData>();
    private OverlayTrackPointData[] pitTrackPoints = Array.Empty<OverlayTrackPointData>();

    private string trackMapId = string.Empty;
    /// <summary>
    /// A value of -1 marks the cached geometry as stale, because no real ActualWidth or
    /// ActualHeight lies within 0.1 of it in EnsureGeometryCache.
    /// </summary>
    private double cachedWidth = -1;
    private double cachedHeight = -1;

    /// <summary>
    /// World-space bounding box over both main and pit points; WorldToMap relies on it, and it is
    /// only drawn from when boundsValid is true.
    /// </summary>
    private double minX;
    private double maxX;
    private double minZ;
    private double maxZ;
    private bool boundsValid;

    /// <summary>
    /// Keyed by vehicle Id; a duplicate Id in one payload overwrites the earlier entry's targets.
    /// </summary>
    private readonly Dictionary<int, VehicleState> vehicles = new();
    /// <summary>
    /// Scratch set cleared at the start of each UpdateVehicleTargets call and used to find vehicles
    /// that vanished from the payload.
    /// </summary>
    private readonly HashSet<int> seenVehicleIds = new();

    private static readonly Pen MainTrackPen = CreatePen(MainTrackBrush, MAIN_TRACK_WIDTH);
    private static readonly Pen PitTrackPen = CreatePen(PitTrackBrush, PIT_TRACK_WIDTH);

    private StreamGeometry? cachedMainGeometry;
    private StreamGeometry? cachedPitGeometry;
    private DateTime lastRenderTime = DateTime.UtcNow;

    private bool renderHooked;

    public TrackMapControl()
    {
        // Not hit-test visible, so mouse input passes through the map to elements beneath it.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        Loaded += HandleLoaded;
        Unloaded += HandleUnloaded;
        SizeChanged += HandleSizeChanged;
    }

    public void SetTelemetry(OverlayTelemetryData data)
    {
        // The track is only replaced when the payload flags geometry and has at least two main
        // points; otherwise the previous outline, bounds and cache stay as they are.
        if (data.TrackGeometryIncluded &&
            data.TrackMainPoints is { Length: > 1 })
        {
            trackMapId = data.TrackMapId ?? string.Empty;
            mainTrackPoints = data.TrackMainPoints;
            pitTrackPoints = data.TrackPitPoints ?? Array.Empty<OverlayTrackPointData>();

            RecalculateTrackBounds();
            InvalidateGeometryCache();
        }

        // Vehicle targets are applied on every call, even when no track geometry came with the
        // data.
        UpdateVehicleTargets(data.TrackVehicles);
        InvalidateVisual();
    }

    public void Clear()
    {
        mainTrackPoints = Array.Empty<OverlayTrackPointData>();
        pitTrackPoints = Array.Empty<OverlayTrackPointData>();
        trackMapId = string.Empty;

        // With bounds invalid, OnRender draws nothing until telemetry with track geometry arrives
        // again.
        boundsValid = false;

        vehicles.Clear();

        InvalidateGeometryCache();
        InvalidateVisual();
    }

    private void HandleLoaded(object? sender, RoutedEventArgs e)
    {
        // Guards against subscribing HandleRendering twice if Loaded fires again before Unloaded.
        if (renderHooked)
        {
            return;
        }

        CompositionTarget.Rendering += HandleRendering;
        renderHooked = true;
        // Resets the clock so the first frame's delta does not include the time spent unloaded.
        lastRenderTime = DateTime.UtcNow;
    }

    private void HandleUnloaded(object? sender, RoutedEventArgs e)
    {
        if (!renderHooked)
        {
            return;
        }

        CompositionTarget.Rendering -= HandleRendering;
        renderHooked = false;
    }

    private void HandleSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        InvalidateGeometryCache();
        InvalidateVisual();
    }

    private void HandleRendering(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        var deltaSeconds = (now - lastRenderTime).TotalSeconds;
        lastRenderTime = now;

        // Clamping to 0.1 s keeps a long stall from making markers snap in one frame, and turns a
        // backwards clock step into zero movement.
        deltaSeconds = Math.Clamp(deltaSeconds, 0.0, 0.1);

        if (vehicles.Count == 0)
        {
            return;
        }

        // Frame-rate independent blend: the same elapsed time yields the same fraction of the gap
        // closed, whether rendered in many short frames or few long ones.
        var lerpAmount = 1.0 - Math.Exp(-SMOOTHING_SPEED * deltaSeconds);

        var changed = false;

        foreach (var vehicle in vehicles.Values)
        {
            if (!vehicle.Initialized)
            {
                vehicle.CurrentX = vehicle.TargetX;
                vehicle.CurrentZ = vehicle.TargetZ;
                vehicle.Initialized = true;
                changed = true;
                continue;
            }

            var distanceX = vehicle.TargetX - vehicle.CurrentX;
            var distanceZ = vehicle.TargetZ - vehicle.CurrentZ;
            var distance = Math.Sqrt((distanceX * distanceX) + (distanceZ * distanceZ));

            if (distance > TELEPORT_DISTANCE_METERS)
            {
                vehicle.CurrentX = vehicle.TargetX;
                vehicle.CurrentZ = vehicle.TargetZ;
                changed = true;
                continue;
            }

            // Below this tolerance the marker counts as arrived, so idle vehicles stop triggering
            // a redraw every frame.
            if (Math.Abs(distanceX) < 0.001 && Math.Abs(distanceZ) < 0.001)
            {
                continue;
            }

            vehicle.CurrentX += distanceX * lerpAmount;
            vehicle.CurrentZ += distanceZ * lerpAmount;
            changed = true;
        }

        if (changed)
        {
            InvalidateVisual();
        }
    }

    private void UpdateVehicleTargets(OverlayTrackVehicleData[]? incoming)
    {
        seenVehicleIds.Clear();

        if (incoming is not null)
        {
            for (var i = 0; i < incoming.Length; i++)
            {
                var incomingVehicle = incoming[i];

                // Entries with a non-positive Id are skipped unless flagged as player, so a player
                // sent with Id 0 still gets a marker.
                if (incomingVehicle.Id <= 0 && !incomingVehicle.IsPlayer)
                {
                    continue;
                }

                seenVehicleIds.Add(incomingVehicle.Id);

                if (!vehicles.TryGetValue(incomingVehicle.Id, out var state))
                {
                    state = new VehicleState();
                    vehicles.Add(incomingVehicle.Id, state);
                }

                state.TargetX = incomingVehicle.X;
                state.TargetZ = incomingVehicle.Z;
                state.Position = incomingVehicle.Position;
                state.VehicleClass = incomingVehicle.VehicleClass ?? string.Empty;
                state.IsPlayer = incomingVehicle.IsPlayer;

                // A newly seen vehicle starts at its target so it does not glide in from the world
                // origin.
                if (!state.Initialized)
                {
                    state.CurrentX = state.TargetX;
                    state.CurrentZ = state.TargetZ;
                    state.Initialized = true;
                }
            }
        }

        // Every seen Id is also a key in vehicles, so equal counts mean no key is stale and the
        // scan can be skipped.
        if (vehicles.Count == seenVehicleIds.Count)
        {
            return;
        }

        // Stale Ids are collected first because removing from the dictionary while enumerating its
        // keys would throw.
        var staleIds = new List<int>();

        foreach (var vehicleId in vehicles.Keys)
        {
            if (!seenVehicleIds.Contains(vehicleId))
            {
                staleIds.Add(vehicleId);
            }
        }

        for (var i = 0; i < staleIds.Count; i++)
        {
            vehicles.Remove(staleIds[i]);
        }
    }

    private void RecalculateTrackBounds()
    {
        boundsValid = false;
        minX = double.PositiveInfinity;
        maxX = double.NegativeInfinity;
        minZ = double.PositiveInfinity;
        maxZ = double.NegativeInfinity;

        IncludeBounds(mainTrackPoints);
        IncludeBounds(pitTrackPoints);

        // Both axes must have nonzero extent; for example, points all sharing one X value give
        // maxX == minX, and the map is not drawn.
        boundsValid =
            !double.IsInfinity(minX) &&
            !double.IsInfinity(maxX) &&
            !double.IsInfinity(minZ) &&
            !double.IsInfinity(maxZ) &&
            maxX > minX &&
            maxZ > minZ;
    }

    private void IncludeBounds(OverlayTrackPointData[] points)
    {
        if (points is null)
        {
            return;
        }

        for (var i = 0; i < points.Length; i++)
        {
            var point = points[i];

            minX = Math.Min(minX, point.X);
            maxX = Math.Max(maxX, point.X);
            minZ = Math.Min(minZ, point.Z);
            maxZ = Math.Max(maxZ, point.Z);
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Skips drawing when the element is collapsed to a pixel or less, or no usable bounds
        // exist.
        if (ActualWidth <= 1 || ActualHeight <= 1 || !boundsValid)
        {
            return;
        }

        EnsureGeometryCache();

        if (cachedMainGeometry is not null)
        {
            drawingContext.DrawGeometry(
                null,
                MainTrackPen,
                cachedMainGeometry);
        }

        if (cachedPitGeometry is not null)
        {
            drawingContext.DrawGeometry(
                null,
                PitTrackPen,
                cachedPitGeometry);
        }

        DrawVehicles(drawingContext);
    }

    private void EnsureGeometryCache()
    {
        // Geometry is reused while the size stays within 0.1 of the size it was built for; a null
        // main geometry forces a rebuild.
        if (cachedMainGeometry is not null &&
            Math.Abs(cachedWidth - ActualWidth) < 0.1 &&
            Math.Abs(cachedHeight - ActualHeight) < 0.1)
        {
            return;
        }

        cachedWidth = ActualWidth;
        cachedHeight = ActualHeight;

        // The main track is closed into a loop, while the pit lane stays an open path.
        cachedMainGeometry = BuildGeometry(mainTrackPoints, closeLoop: true);
        cachedPitGeometry = BuildGeometry(pitTrackPoints, closeLoop: false);
    }

    private StreamGeometry? BuildGeometry(OverlayTrackPointData[] points, bool closeLoop)
    {
        if (points is null || points.Length < 2)
        {
            return null;
        }

        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            var first = WorldToMap(points[0].X, points[0].Z);
            // The figure is stroke-only (not filled); closeLoop decides whether the last point
            // joins back to the first.
            context.BeginFigure(first, false, closeLoop);

            for (var i = 1; i < points.Length; i++)
            {
                var next = WorldToMap(points[i].X, points[i].Z);
                context.LineTo(next, isStroked: true, isSmoothJoin: false);
            }
        }

        // Freezing makes the geometry read-only, which lets the rendering system use it without
        // tracking changes.
        geometry.Freeze();
        return geometry;
    }

    private void InvalidateGeometryCache()
    {
        cachedMainGeometry = null;
        cachedPitGeometry = null;
        cachedWidth = -1;
        cachedHeight = -1;
    }

    private void DrawVehicles(DrawingContext drawingContext)
    {
        // PixelsPerDip keeps the position labels sharp on high-DPI displays.
        var dpi = VisualTreeHelper.GetDpi(this);

        foreach (var state in vehicles.Values)
        {
            var center = WorldToMap(state.CurrentX, state.CurrentZ);
            var radius = state.IsPlayer ? PLAYER_RADIUS : VEHICLE_RADIUS;
            var brush = GetVehicleBrush(state);

            drawingContext.DrawEllipse(
                brush,
                null,
                center,
                radius,
                radius);

            // A position of zero or less is shown as "?".
            var positionText = state.Position > 0
                ? state.Position.ToString(CultureInfo.InvariantCulture)
                : "?";

            var textBrush = state.IsPlayer
                ? BlackTextBrush
                : WhiteTextBrush;

            var formattedText = new FormattedText(
                positionText,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                POSITION_FONT_SIZE,
                textBrush,
                dpi.PixelsPerDip);

            formattedText.SetFontWeight(FontWeights.Bold);

            // Offsets by half the measured text size so the label sits centered inside the circle.
            var textPoint = new Point(
                center.X - (formattedText.Width / 2.0),
                center.Y - (formattedText.Height / 2.0));

            drawingContext.DrawText(formattedText, textPoint);
        }
    }

    private static Brush GetVehicleBrush(VehicleState state)
    {
        if (state.IsPlayer)
        {
            return PlayerBrush;
        }

        // Checks run in order on the trimmed, upper-cased class; for example " lmgt3 " becomes
        // "LMGT3", matches neither hypercar, LMP2, LMP3 nor "GTE", and falls to the GT3 brush,
        // while "LMGTE" stops at the GTE check.
        var vehicleClass = (state.VehicleClass ?? string.Empty)
            .Trim()
            .ToUpperInvariant();

        if (vehicleClass == "HYPER" ||
            vehicleClass.Contains("HYPERCAR") ||
            vehicleClass.Contains("LMH") ||
            vehicleClass.Contains("LMDH"))
        {
            return HypercarBrush;
        }

        if (vehicleClass.Contains("LMP2"))
        {
            return Lmp2Brush;
        }

        if (vehicleClass.Contains("LMP3"))
        {
            return Lmp3Brush;
        }

        if (vehicleClass.Contains("GTE"))
        {
            return GteBrush;
        }

        if (vehicleClass.Contains("LMGT3") ||
            vehicleClass.Contains("GT3"))
        {
            return Gt3Brush;
        }

        return UnknownBrush;
    }

    /// <summary>
    /// Uses one scale for both axes to keep the track's aspect ratio, centers the result, and flips
    /// Z so larger Z draws higher. Example: a 300×200 element and a 1000×500 track give inner
    /// 272×172, scale min(0.272, 0.344) = 0.272, map 272×136, offsets 14 and 32.
    /// </summary>
    private Point WorldToMap(double worldX, double worldZ)
    {
        var innerWidth = Math.Max(1.0, ActualWidth - (PADDING * 2.0));
        var innerHeight = Math.Max(1.0, ActualHeight - (PADDING * 2.0));

        // Spans of at least 1 prevent division by zero if bounds collapse.
        var spanX = Math.Max(1.0, maxX - minX);
        var spanZ = Math.Max(1.0, maxZ - minZ);

        var scale = Math.Min(
            innerWidth / spanX,
            innerHeight / spanZ);

        var mapWidth = spanX * scale;
        var mapHeight = spanZ * scale;

        var offsetX = (ActualWidth - mapWidth) / 2.0;
        var offsetY = (ActualHeight - mapHeight) / 2.0;

        var x = offsetX + ((worldX - minX) * scale);
        // Screen Y grows downward, so Z is measured from maxZ.
        var y = offsetY + ((maxZ - worldZ) * scale);

        return new Point(x, y);
    }

    private static Brush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private static Pen CreatePen(
        Brush brush,
        double thickness)
    {
        // Round caps and joins smooth the corners between the many short line segments.
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Holds the smoothed drawn position (Current) and the latest received position (Target) for
    /// one vehicle, plus its label and class data.
    /// </summary>
    private sealed class VehicleState
    {
        public double CurrentX;
        public double CurrentZ;
        public double TargetX;
        public double TargetZ;
        public int Position;
        public bool IsPlayer;
        /// <summary>
        /// False only before the first target is applied; both the update and frame paths snap
        /// Current to Target when it is false.
        /// </summary>
        public bool Initialized;
        public string VehicleClass = string.Empty;
    }
}
