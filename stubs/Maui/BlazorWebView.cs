// Stand-in for MAUI's BlazorWebView (its package is not served and its Windows host does not run on
// Linux). It shows the root components by serving them over Blazor Server on the address given
// with --urls, to a browser on this machine.
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>A Razor component shown at the host page's element that the selector names.</summary>
public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}

public class BlazorWebView : View
{
    public string? HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    internal static BlazorWebView? Shown;

    /// <summary>Serves the root components until the process is stopped; the address is printed once it listens.</summary>
    public async Task RunAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        StaticWebAssetsLoader.UseStaticWebAssets(builder.Environment, builder.Configuration);
        if (Microsoft.Extensions.DependencyInjection.BlazorWebViewServiceCollectionExtensions.AppServices is { } app)
            foreach (var service in app.Skip(Microsoft.Extensions.DependencyInjection.BlazorWebViewServiceCollectionExtensions.FirstAppService))
                builder.Services.Add(service);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var web = builder.Build();
        Shown = this;
        web.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
        web.UseAntiforgery();
        web.MapStaticAssets();
        web.UseStaticFiles(new StaticFileOptions { FileProvider = web.Environment.WebRootFileProvider });
        web.MapRazorComponents<HostDocument>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(RootComponents.Select(c => c.ComponentType!.Assembly).Distinct().ToArray());

        await web.StartAsync();
        foreach (var url in web.Urls) Console.WriteLine($"Migration Hub is showing at {url}");
        await web.WaitForShutdownAsync();
    }

    internal string HostPageHead(IWebHostEnvironment env)
    {
        var page = (HostPage ?? "wwwroot/index.html").Replace('\\', '/');
        if (page.StartsWith("wwwroot/")) page = page["wwwroot/".Length..];
        var file = env.WebRootFileProvider.GetFileInfo(page);
        if (!file.Exists) return "";
        using var reader = new StreamReader(file.CreateReadStream());
        var head = Regex.Match(reader.ReadToEnd(), "<head>(.*?)</head>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        // The host page's own base and script tags are replaced by the served ones.
        return head.Success ? Regex.Replace(head.Groups[1].Value, "<base[^>]*>|<script[^>]*>.*?</script>", "", RegexOptions.Singleline) : "";
    }
}

/// <summary>The served document: the host page's head, then each root component in its element, then Blazor's script.</summary>
public sealed class HostDocument : ComponentBase
{
    [Inject] private IWebHostEnvironment Env { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var view = BlazorWebView.Shown!;
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.OpenElement(2, "head");
        builder.AddMarkupContent(3, "<base href=\"/\" />" + view.HostPageHead(Env));
        builder.CloseElement();
        builder.OpenElement(4, "body");
        foreach (var root in view.RootComponents)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", root.Selector?.TrimStart('#'));
            builder.OpenComponent(7, root.ComponentType!);
            builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}

