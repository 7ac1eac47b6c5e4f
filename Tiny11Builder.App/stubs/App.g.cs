// A stand-in for the XAML compiler's output for App.xaml (App.g.i.cs). The WinUI XAML compiler runs
// only on Windows, so this file is compiled only off Windows (see Tiny11Builder.App.csproj).
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Tiny11Builder.App;

public partial class App : Application
{
    private bool contentLoaded;

    public void InitializeComponent()
    {
        if (contentLoaded) return;
        contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/App.xaml"));
    }

    [DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    static void Main(string[] args)
    {
        XamlCheckProcessRequirements();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
