// Stand-in for MAUI's AddMauiBlazorWebView: it records the app's service collection for the stand-in BlazorWebView.
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    internal static IServiceCollection? AppServices;
    internal static int FirstAppService;

    /// <summary>Records the app's service collection: what it registers after this call is what the pages get.</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        AppServices = services;
        FirstAppService = services.Count;
        return services;
    }
}
