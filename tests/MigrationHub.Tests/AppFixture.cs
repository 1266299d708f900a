using Bunit;
using GalvoTro.Accounting.MigrationHub;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;

namespace MigrationHub.Tests;

/// <summary>
/// What the Linux start installs (the Essentials stand-ins, in a fresh data folder) and the Norbeza
/// stand-in on a loopback port, with the app's settings pointed at it. Its access tokens live 30 s,
/// under the client's 60 s margin, so every call goes through the refresh.
/// </summary>
public sealed class AppFixture : IAsyncLifetime
{
    private WebApplication? _norbeza;
    public string Url { get; private set; } = "";
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("mh-data").FullName;

    public async Task InitializeAsync()
    {
        Essentials.Install(DataFolder);
        _norbeza = Norbeza.NorbezaServer.Build(["--urls", "http://127.0.0.1:0", "--TokenMinutes", "0.5", "--Job:StepMilliseconds", "300"]);
        await _norbeza.StartAsync();
        Url = _norbeza.Urls.First() + "/";
        Environment.SetEnvironmentVariable("MIGRATIONHUB_ApiBaseUrl", Url);
        Environment.SetEnvironmentVariable("MIGRATIONHUB_AuthApiBaseUrl", Url);
        AppConfig.Load();
    }

    public async Task DisposeAsync()
    {
        if (_norbeza is not null) await _norbeza.DisposeAsync();
    }

    /// <summary>A signed-in client on the company, as the Target page leaves it.</summary>
    public static async Task<(AuthService Auth, MigrationApi Api)> SignInAsync(string user, string password, int company, HttpClient? http = null)
    {
        var auth = new AuthService(new SessionStore(), http ?? new HttpClient());
        Assert.True((await auth.LoginAsync(user, password)).Success);
        Assert.True((await auth.SelectCompanyAsync(company)).Success);
        return (auth, new MigrationApi(auth));
    }

    /// <summary>Waits up to 20 s for what a page does after its last render (a navigation, a saved file).</summary>
    public static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>The pages with the app's own services (MauiProgram), signed in on the company when one is given.</summary>
    public static async Task<BunitContext> PagesAsync(string? user = null, string password = "", int? company = null)
    {
        var app = MauiProgram.CreateMauiApp();
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(app.Services);
        var auth = app.Services.GetRequiredService<AuthService>();
        if (user is not null) Assert.True((await auth.LoginAsync(user, password)).Success);
        if (company is { } id) Assert.True((await auth.SelectCompanyAsync(id)).Success);
        return ctx;
    }
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
