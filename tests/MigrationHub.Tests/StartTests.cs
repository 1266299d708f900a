using System.Reflection;
using GalvoTro.Accounting.MigrationHub;
using GalvoTro.Accounting.MigrationHub.Components;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace MigrationHub.Tests;

/// <summary>The Linux start's path: stand-ins installed, the app built, its window created.</summary>
[Collection("App")]
public class StartTests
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
    public void Migration_settings_are_kept_in_preferences_across_instances()
    {
        var settings = new MigrationSettings();
        var changes = 0;
        settings.Changed += () => changes++;
        settings.DuplicateMode = "Skip";
        settings.MissingItemPolicy = "Reject";
        Assert.Equal(2, changes);

        var later = new MigrationSettings();
        Assert.Equal(("Skip", "Reject"), (later.DuplicateMode, later.MissingItemPolicy));
        later.DuplicateMode = "anything else";
        later.MissingItemPolicy = "AutoCreate";
        Assert.Equal("Update", new MigrationSettings().DuplicateMode);
    }
}
