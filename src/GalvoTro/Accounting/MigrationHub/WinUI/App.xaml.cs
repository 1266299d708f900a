using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace GalvoTro.Accounting.MigrationHub.WinUI;

/// <summary>The Windows application object (type referenced by App.xaml).</summary>
public partial class App : Microsoft.Maui.MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the app from the shared MauiProgram setup instead of configuring it here.
    /// </summary>
    protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
