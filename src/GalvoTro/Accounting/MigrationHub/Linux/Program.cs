using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace GalvoTro.Accounting.MigrationHub.Linux;

/// <summary>
/// The Linux start, beside WinUI/: it does the host's part and no more. The Essentials stand-ins go
/// in first, then the app is built and its window created as MAUI would (App.CreateWindow and
/// MainPage's XAML run), and the page's BlazorWebView is shown.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        Essentials.Install(Environment.GetEnvironmentVariable("MIGRATIONHUB_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorbezaMigrationHub"));
        var app = MauiProgram.CreateMauiApp();
        var window = app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(app.Services)));
        var page = (ContentPage)((Window)window).Page!;
        await ((BlazorWebView)page.Content).RunAsync(args);
    }
}
