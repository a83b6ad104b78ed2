/*
 * Draws a scrolling line graph of throttle and brake input over a translucent dark background with
 * three faint guide lines. AddSample clamps each pair of values to 0..1, appends them to two
 * parallel queues capped at 75 entries, and asks for a redraw at most once every 40 ms. OnRender
 * then strokes each queue as a polyline with the newest sample at the right edge, and Clear
 * empties both queues and repaints at once.
 */
using System.Windows;
using System.Windows.Media;

namespace HyperLapsOverlay.Controls;

public sealed class InputHistoryGraph : FrameworkElement
{
    /// <summary>
    /// Number of horizontal slots across the full width; the step between samples is width / 74, so
    /// with 75 samples the line runs from x = 0 to x = width.
    /// </summary>
    private const int MAX_SAMPLES = 75;

    private static readonly Pen ThrottlePen =
        CreatePen(Color.FromRgb(33, 230, 107));

    private static readonly Pen BrakePen =
        CreatePen(Color.FromRgb(255, 48, 69));

    private static readonly Pen GuidePen =
        CreateGuidePen();

    private static readonly Brush BackgroundBrush =
        new SolidColorBrush(Color.FromArgb(38, 0, 0, 0));

    private static readonly TimeSpan VisualUpdateInterval =
        TimeSpan.FromMilliseconds(40);

    private readonly Queue<double> throttleHistory = new();

    private readonly Queue<double> brakeHistory = new();

    private DateTime nextVisualUpdate = DateTime.MinValue;

    public InputHistoryGraph()
    {
        SnapsToDevicePixels = true;
        // Mouse input passes through the graph to whatever lies beneath it.
        IsHitTestVisible = false;
    }

    public void AddSample(double throttle, double brake)
    {
        throttle = Math.Clamp(throttle, 0, 1);
        brake = Math.Clamp(brake, 0, 1);

        throttleHistory.Enqueue(throttle);
        brakeHistory.Enqueue(brake);

        // Each call adds one value to each queue, so both stay the same length and these loops
        // remove at most one item each once the cap is reached.
        while (throttleHistory.Count > MAX_SAMPLES)
        {
            throttleHistory.Dequeue();
        }

        while (brakeHistory.Count > MAX_SAMPLES)
        {
            brakeHistory.Dequeue();
        }

        var now = DateTime.UtcNow;

        // Samples arriving inside the 40 ms window are stored but not drawn until a later call
        // passes the deadline, Clear runs, or WPF renders the control for another reason.
        if (now < nextVisualUpdate)
        {
            return;
        }

        nextVisualUpdate = now + VisualUpdateInterval;

        InvalidateVisual();
    }

    public void Clear()
    {
        throttleHistory.Clear();
        brakeHistory.Clear();

        // Resetting the deadline makes the next AddSample repaint immediately.
        nextVisualUpdate = DateTime.MinValue;

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        var width = ActualWidth;
        var height = ActualHeight;

        if (width <= 1 || height <= 1)
        {
            return;
        }

        drawingContext.DrawRectangle(
            BackgroundBrush,
            null,
            new Rect(0, 0, width, height));

        DrawGuides(drawingContext, width, height);

        DrawHistory(
            drawingContext,
            throttleHistory,
            ThrottlePen,
            width,
            height);

        // Brake is drawn after throttle, so its line lies on top where the two overlap.
        DrawHistory(
            drawingContext,
            brakeHistory,
            BrakePen,
            width,
            height);
    }

    private static void DrawGuides(
        DrawingContext drawingContext,
        double width,
        double height)
    {
        var spacing = height / 4.0;

        for (var i = 1; i <= 3; i++)
        {
            var y = spacing * i;

            drawingContext.DrawLine(
                GuidePen,
                new Point(0, y),
                new Point(width, y));
        }
    }

    private static void DrawHistory(
        DrawingContext drawingContext,
        Queue<double> history,
        Pen pen,
        double width,
        double height)
    {
        // A single sample cannot form a segment, so nothing is drawn until there are two.
        if (history.Count < 2)
        {
            return;
        }

        var values = history.ToArray();

        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            // Left padding in slots keeps the newest sample at x = width: with 10 samples,
            // missingSamples is 65, the first point sits at 65/74 of the width and the last at
            // 74/74.
            var missingSamples = MAX_SAMPLES - values.Length;
            var divisor = MAX_SAMPLES - 1.0;

            var firstX =
                (missingSamples / divisor) * width;

            // A value of 1 maps to y = 0 at the top and 0 maps to y = height at the bottom; the
            // clamping in AddSample keeps every point inside the control.
            var firstY =
                height - (values[0] * height);

            context.BeginFigure(
                new Point(firstX, firstY),
                false,
                false);

            for (var i = 1; i < values.Length; i++)
            {
                var x =
                    ((missingSamples + i) / divisor) * width;

                var y =
                    height - (values[i] * height);

                context.LineTo(
                    new Point(x, y),
                    true,
                    false);
            }
        }

        geometry.Freeze();

        drawingContext.DrawGeometry(
            null,
            pen,
            geometry);
    }

    private static Pen CreatePen(Color color)
    {
        var pen = new Pen(
            new SolidColorBrush(color),
            2.5)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        // Frozen because these pens are static and shared by every instance of the graph.
        pen.Freeze();

        return pen;
    }

    private static Pen CreateGuidePen()
    {
        var pen = new Pen(
            new SolidColorBrush(
                Color.FromArgb(30, 255, 255, 255)),
            1);

        pen.Freeze();

        return pen;
    }
}
