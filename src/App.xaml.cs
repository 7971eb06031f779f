/*
 * Starts the WinUI application and, on launch, creates and shows the main window, keeping a
 * reference to it.
 */
using Microsoft.UI.Xaml;

namespace SendFileOverWiFi;

public partial class App : Application
{
    private Window? window;

    public App() => InitializeComponent();

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
