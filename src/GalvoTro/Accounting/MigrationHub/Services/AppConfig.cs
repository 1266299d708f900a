using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// The app's settings: appconfig.json beside the app, each value overridable by an environment
/// variable MIGRATIONHUB_&lt;Name&gt; (MIGRATIONHUB_ApiBaseUrl, …).
/// </summary>
public static class AppConfig
{
    public static string ApiBaseUrl { get; private set; } = "";
    public static string AuthApiBaseUrl { get; private set; } = "";
    public static string AppCode { get; private set; } = "";
    public static string Version { get; private set; } = "";

    /// <summary>Both server addresses are absolute URLs.</summary>
    public static bool IsConfigured =>
        Uri.IsWellFormedUriString(ApiBaseUrl, UriKind.Absolute) && Uri.IsWellFormedUriString(AuthApiBaseUrl, UriKind.Absolute);

    public static void Load()
    {
        var config = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appconfig.json"), optional: true)
            .AddEnvironmentVariables("MIGRATIONHUB_")
            .Build();
        ApiBaseUrl = Slash(config["ApiBaseUrl"]);
        AuthApiBaseUrl = Slash(config["AuthApiBaseUrl"] ?? config["ApiBaseUrl"]);
        AppCode = config["AppCode"] ?? "";
        Version = config["Version"]
            ?? typeof(AppConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
            ?? "";
    }

    // Every call appends its route to the base, so the base ends in "/".
    private static string Slash(string? url) => string.IsNullOrWhiteSpace(url) ? "" : url.Trim().TrimEnd('/') + "/";
}
