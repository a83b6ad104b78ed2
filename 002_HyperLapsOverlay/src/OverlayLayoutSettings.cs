/*
 * Settable holder of left and top coordinates for the pedals, gear, steering, track map and tyre
 * panels, each with a preset default, plus screen width and height that start at zero.
 */
namespace HyperLapsOverlay;

public sealed class OverlayLayoutSettings
{
    public double ScreenWidth { get; set; }

    public double ScreenHeight { get; set; }

    public double PedalsLeft { get; set; } = 455;

    public double PedalsTop { get; set; } = 835;

    public double GearLeft { get; set; } = 455;

    public double GearTop { get; set; } = 925;

    public double SteeringLeft { get; set; } = 455;

    public double SteeringTop { get; set; } = 755;

    public double TrackMapLeft { get; set; } = 1500;

    public double TrackMapTop { get; set; } = 90;

    public double TyresLeft { get; set; } = 1550;

    public double TyresTop { get; set; } = 390;

}
