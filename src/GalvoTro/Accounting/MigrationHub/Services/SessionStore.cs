/*
 * Saves and loads the signed-in session as JSON in the platform's secure storage under one key.
 * Loading gives null when nothing is stored, and any storage or JSON error is swallowed, so
 * neither method throws to the caller.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace GalvoTro.Accounting.MigrationHub.Services;

public sealed class SessionState
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? FullName { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public int? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string? Server { get; set; }
}

/// <summary>
/// Persists the session token + last selections in OS secure storage
/// so reopening the app restores sign-in.
/// </summary>
public sealed class SessionStore
{
    private const string Key = "migrationhub.session";

    public async Task<SessionState?> LoadAsync()
    {
        try
        {
            var json = await SecureStorage.Default.GetAsync(Key);
            return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<SessionState>(json);
        }
        catch { return null; }
    }

    public async Task SaveAsync(SessionState? s)
    {
        try
        {
            // Passing null removes the stored entry instead of writing one.
            if (s is null) SecureStorage.Default.Remove(Key);
            else await SecureStorage.Default.SetAsync(Key, JsonSerializer.Serialize(s));
        }
        catch { }
    }
}
