using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Bunit;
using GalvoTro.Accounting.MigrationHub;
using GalvoTro.Accounting.MigrationHub.Components;
using GalvoTro.Accounting.MigrationHub.Components.Pages;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MigrationHub.Tests;

/// <summary>The Linux start's path: stand-ins installed, the app built, its window created and served; the first pages.</summary>
[Collection("App")]
public class StartTests(AppFixture fixture)
{
    [Fact]
    public void The_app_builds_every_service_its_pages_inject_and_its_window_shows_Routes()
    {
        var app = MauiProgram.CreateMauiApp();
        var injected = typeof(Routes).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t))
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            .Where(p => p.GetCustomAttribute<InjectAttribute>() is not null && p.PropertyType.Namespace?.StartsWith("Microsoft.AspNetCore") != true)
            .Select(p => p.PropertyType).Distinct().ToList();
        Assert.NotEmpty(injected);
        foreach (var type in injected) Assert.NotNull(app.Services.GetRequiredService(type));

        var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(app.Services)));
        Assert.Equal(1320, window.Width);
        var view = Assert.IsType<BlazorWebView>(((ContentPage)window.Page!).Content);
        Assert.Equal("wwwroot/index.html", view.HostPage);
        var root = Assert.Single(view.RootComponents);
        Assert.Equal(("#app", typeof(Routes)), (root.Selector, root.ComponentType));
    }

    [Fact]
    public async Task The_Linux_start_serves_the_document_with_the_root_component()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MigrationHub"), ["--urls", url]) { RedirectStandardOutput = true };
        start.Environment["MIGRATIONHUB_DATA"] = fixture.DataFolder;

        using var running = Process.Start(start)!;
        try
        {
            using var http = new HttpClient();
            string? page = null;
            for (var i = 0; i < 150 && page is null && !running.HasExited; i++)
                try { page = await http.GetStringAsync(url); }
                catch (HttpRequestException) { await Task.Delay(200); }
            Assert.Contains("<div id=\"app\">", page);
            Assert.Contains("css/app.css", page);
            Assert.Contains("Norbeza", page);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "_framework/blazor.web.js")).StatusCode);
        }
        finally
        {
            running.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task The_splash_sends_a_signed_out_user_to_welcome_and_a_saved_session_home()
    {
        await using (var signedOut = await AppFixture.PagesAsync())
        {
            await signedOut.Services.GetRequiredService<AuthService>().SignOutAsync();
            var nav = signedOut.Services.GetRequiredService<NavigationManager>();
            signedOut.Render<Splash>();
            await AppFixture.UntilAsync(() => nav.Uri.EndsWith("/welcome"));
        }
        await (await AppFixture.PagesAsync("asha", "asha@123", 101)).DisposeAsync();

        await using var restarted = await AppFixture.PagesAsync();
        var home = restarted.Services.GetRequiredService<NavigationManager>();
        restarted.Render<Splash>();
        await AppFixture.UntilAsync(() => home.Uri.EndsWith("/home"));
        Assert.Equal("Sharma Traders", restarted.Services.GetRequiredService<AuthService>().CompanyName);
    }

    [Fact]
    public async Task An_unknown_address_shows_the_not_found_page_that_leads_back_to_the_start()
    {
        await using var ctx = await AppFixture.PagesAsync();
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo("/no-such-page");

        var cut = ctx.Render<Routes>();

        Assert.Contains("We could not find that page", cut.Markup);
        cut.Find("button").Click();
        Assert.Equal(nav.BaseUri, nav.Uri);
        // The start page it leads to restores the saved session, which writes it; the test ends once that page has moved on.
        await AppFixture.UntilAsync(() => nav.Uri != nav.BaseUri);
    }

    [Fact]
    public async Task The_home_page_s_migration_settings_are_kept_for_the_next_start()
    {
        await using var ctx = await AppFixture.PagesAsync("asha", "asha@123", 101);
        var home = ctx.Render<Home>();

        home.FindAll("button").Single(b => b.TextContent == "Leave it as it is").Click();
        home.FindAll("button").Single(b => b.TextContent == "Treat as an error").Click();

        var later = new MigrationSettings();
        Assert.Equal(("Skip", "Reject"), (later.DuplicateMode, later.MissingItemPolicy));
        // Any other value reads as "Update".
        later.DuplicateMode = "anything else";
        Assert.Equal("Update", new MigrationSettings().DuplicateMode);
        home.FindAll("button").Single(b => b.TextContent == "Create the item").Click();
    }
}
