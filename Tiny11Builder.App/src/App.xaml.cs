using Microsoft.UI.Xaml;

namespace Tiny11Builder.App;

public partial class App : Application
{
    private Window? window;

    public App()
    {
        // Loads the App.xaml markup before any window is created.
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
    }
}
