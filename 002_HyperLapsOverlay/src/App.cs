using System.Windows;

namespace HyperLapsOverlay;

/// <summary>
/// The overlay's start, in code: there is no App.xaml. The app ends when the main window closes,
/// which is how OverlayProcessManager stops it (CloseMainWindow).
/// </summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose
        };

        app.Run(new MainWindow());
    }
}
