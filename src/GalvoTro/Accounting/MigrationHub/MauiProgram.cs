using GalvoTro.Accounting.MigrationHub.Services;
using GalvoTro.Accounting.MigrationHub.Shared.Upload;
using UploadFlow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace GalvoTro.Accounting.MigrationHub;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // Load the app's own configuration before any service is built.
        AppConfig.Load();

        // Configuration is loaded before this point so that services built below can use it.
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                // Pages refer to this font by the alias OpenSansRegular, not by its file name.
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        // The Blazor host for the app's pages.
        builder.Services.AddMauiBlazorWebView();

        // Every service below is a singleton. Each is created once and shared by all pages for the
        // life of the app.
        builder.Services.AddSingleton<SessionStore>();

        // One shared client for all services, with automatic decompression
        // of responses.
        builder.Services.AddSingleton(new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            })
        {
            // A long timeout so that large uploads are not cut off.
            Timeout = System.TimeSpan.FromMinutes(30)
        });
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<MigrationApi>();
        builder.Services.AddSingleton<InsightsApi>();
        builder.Services.AddSingleton<MigrationSettings>();
        builder.Services.AddSingleton<MigrationSession>();
        builder.Services.AddSingleton<MigrationRunner>();
        // Upload screens ask for IUploadHost and receive HubUploadHost.
        builder.Services.AddSingleton<IUploadHost, HubUploadHost>();

        return builder.Build();
    }
}
