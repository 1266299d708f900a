/*
 * Manages the signed-in session for the app: signing in, restoring a saved session at startup,
 * choosing a company and sending authenticated HTTP requests. All state lives in one SessionState
 * held in memory and written through SessionStore after every change, with Changed raised so
 * listeners can refresh. RestoreAsync must run before the saved session is visible, since it
 * performs the one-time load. The request helpers refresh an expired token first, and on a 401
 * they refresh once and resend. RefreshAsync is serialized by a semaphore, so concurrent callers
 * share a single refresh.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace GalvoTro.Accounting.MigrationHub.Services;

public sealed class AuthService
{
    /// <summary>
    /// Web defaults give camelCase names when serializing and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Treat tokens as expired a minute early so we never send one that
    // dies in flight.
    private static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

    private readonly SessionStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Lets only one RefreshAsync talk to the server at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The current session, or null when signed out; the stored copy is kept in step by SaveAsync
    /// after each change.
    /// </summary>
    private SessionState? _s;
    /// <summary>
    /// Set after the first load so later RestoreAsync calls reuse the in-memory session instead of
    /// reading the store again.
    /// </summary>
    private bool _loaded;

    public AuthService(SessionStore store, HttpClient http)
    {
        _store = store;
        _http = http;
    }

    /// <summary>
    /// Raised after sign-in, restore, company changes and sign-out, so listeners re-read the
    /// properties below.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Only checks that a token is present, not that it is unexpired; TokenValid adds the expiry
    /// test.
    /// </summary>
    public bool IsSignedIn => _s?.AccessToken is { Length: > 0 };
    public bool HasCompany => (_s?.CompanyId ?? 0) > 0;
    public string DisplayName => _s?.FullName ?? _s?.Username ?? "User";
    public string? Email => _s?.Email;
    public int? CompanyId => _s?.CompanyId;
    public string? CompanyName => _s?.CompanyName;
    public string? AccessToken => _s?.AccessToken;
    /// <summary>
    /// A session with no known expiry counts as valid. Example: expiry 12:00:30, now 11:59:45; now
    /// plus 60 s is 12:00:45, which is past the expiry, so the token counts as invalid.
    /// </summary>
    private bool TokenValid => _s is { AccessToken.Length: > 0 } s
        && (s.ExpiresAtUtc is not { } exp || exp > DateTime.UtcNow.Add(Skew));

    // === Session =========================================================

    public async Task<bool> RestoreAsync()
    {
        // Only the first call reads the store; later calls work on whatever is in memory.
        if (!_loaded)
        {
            _s = await _store.LoadAsync();
            _loaded = true;
        }
        // A session issued by a different server (e.g. the test API vs the
        // live API) can never validate against this app's server - discard
        // it rather than looping on 401s.
        if (_s is not null && !string.Equals(_s.Server, AppConfig.ApiBaseUrl, StringComparison.OrdinalIgnoreCase))
        {
            // string.Equals is false when Server is null, so a stored session that never recorded
            // a server is discarded as well.
            _s = null;
            await _store.SaveAsync(null);
        }
        if (_s is null) return false;
        // A still-valid token restores without any network call.
        if (TokenValid) { Changed?.Invoke(); return true; }
        var ok = await RefreshAsync();
        // A refresh the server refused wipes the stored session, so the next start asks for sign-in;
        // one that could not reach the server keeps it for the next start.
        if (ok != true) { _s = null; if (ok == false) await _store.SaveAsync(null); }
        Changed?.Invoke();
        // If the server was unreachable, the session is dropped from memory for this run but stays
        // on disk, and the method returns false.
        return ok == true;
    }

    public async Task<AuthResult> LoginAsync(string username, string password)
    {
        try
        {
            var body = new
            {
                username = username.Trim(),
                password,
                applicationCode = AppConfig.AppCode,
                rememberDevice = true,
                deviceId = DeviceId(),
                deviceName = "NorbezaMigrationHub/Windows"
            };
            // auth is false because no session exists yet; the call goes to the auth API base URL,
            // not ApiBaseUrl.
            var (r, text) = await SendAsync(HttpMethod.Post, AppConfig.AuthApiBaseUrl + "api/auth/login", body, auth: false);
            var (success, message, data) = Envelope(text);
            var accessToken = data is { } v ? Str(v, "accessToken") : null;
            // A server message wins unless it is blank or just "Success"; otherwise a 401 gives
            // the credentials message and any other failure gives the generic one.
            if (!r.IsSuccessStatusCode || !success || string.IsNullOrWhiteSpace(accessToken))
                return new AuthResult(false, Clean(message)
                    ?? (r.StatusCode == HttpStatusCode.Unauthorized
                        ? "Invalid username or password." : "Sign-in failed. Please try again."));

            var d = data!.Value;
            // These checks come after a token is issued but before anything is saved, so the
            // account stays signed out.
            if (Bool(d, "twoFactorRequired"))
                return new AuthResult(false,
                    "Two-factor authentication is required for this account. Complete it once on the Norbeza web portal first.");
            if (Bool(d, "forcePasswordChange"))
                return new AuthResult(false,
                    "Your password must be changed. Sign in once on the Norbeza web portal to set a new one.");

            // A missing or non-object "user" becomes a default element, and Str on it returns null
            // for every field.
            var user = Prop(d, "user") is { ValueKind: JsonValueKind.Object } u ? u : default;
            // Building a new SessionState drops any previous company choice. Username falls back
            // to the argument as passed, untrimmed.
            _s = new SessionState
            {
                AccessToken = accessToken!,
                RefreshToken = Str(d, "refreshToken"),
                ExpiresAtUtc = Date(d, "expiresAtUtc") ?? ExpiryOf(accessToken!),
                FullName = Str(user, "fullName"),
                Username = Str(user, "username") ?? username,
                Email = Str(user, "email"),
                Server = AppConfig.ApiBaseUrl
            };
            await _store.SaveAsync(_s);
            Changed?.Invoke();
            return new AuthResult(true);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports cancellation, including the 120-second limit set in SendAsync, as
            // TaskCanceledException.
            return new AuthResult(false, "The server took too long to respond. Check your connection and try again.");
        }
        catch (HttpRequestException)
        {
            return new AuthResult(false, "Unable to reach the Norbeza server. Check your internet connection and try again.");
        }
        catch (Exception ex)
        {
            // Any other failure, for example an exception from the store, becomes a failed result
            // instead of propagating.
            return new AuthResult(false, "Unexpected error: " + ex.Message);
        }
    }

    public async Task<(bool Ok, string? Error, List<CompanyOption> Companies)> GetCompaniesAsync()
    {
        try
        {
            var (r, text) = await AuthorizedAsync(HttpMethod.Get, AppConfig.ApiBaseUrl + "api/app-onboarding/my-companies", null);
            var (success, message, data) = Envelope(text);
            var list = new List<CompanyOption>();
            // Entries are parsed whenever data is an array, even if the envelope reports failure.
            if (data is { ValueKind: JsonValueKind.Array } arr)
                foreach (var c in arr.EnumerateArray())
                    list.Add(new CompanyOption(
                        Int(c, "id") ?? 0,
                        Str(c, "companyCode") ?? "",
                        Str(c, "companyName") ?? "",
                        Str(c, "legalName"),
                        Prop(c, "isActive") is { ValueKind: JsonValueKind.False } ? false : true,
                        Str(c, "setupStatus") ?? "Completed"));
            // A missing id becomes 0 and names become empty. An entry is active unless isActive is
            // literally false, and its setup status defaults to "Completed".
            return (r.IsSuccessStatusCode && success, Clean(message), list);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures are caught here; other exceptions reach the caller.
            return (false, "Unable to reach the Norbeza server. Check your internet connection.", new List<CompanyOption>());
        }
    }

    public async Task<AuthResult> SelectCompanyAsync(int companyId)
    {
        try
        {
            var (r, text) = await AuthorizedAsync(HttpMethod.Post,
                AppConfig.ApiBaseUrl + $"api/app-onboarding/select/{companyId}", null);
            var (success, message, data) = Envelope(text);
            var accessToken = data is { } v ? Str(v, "accessToken") : null;
            if (!r.IsSuccessStatusCode || !success || string.IsNullOrWhiteSpace(accessToken))
                return new AuthResult(false, Clean(message) ?? "Could not select that company.");

            var d = data!.Value;
            // The session is updated in place, so the refresh token and user fields from sign-in
            // are kept.
            _s!.AccessToken = accessToken!;
            _s.ExpiresAtUtc = Date(d, "expiresAtUtc") ?? ExpiryOf(accessToken!);
            // Uses the server's companyId when present, otherwise the id that was requested.
            _s.CompanyId = Int(d, "companyId") ?? companyId;
            _s.CompanyName = Str(d, "companyName");
            await _store.SaveAsync(_s);
            Changed?.Invoke();
            return new AuthResult(true);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new AuthResult(false, "Unable to reach the Norbeza server. Check your internet connection.");
        }
    }

    public async Task SignOutAsync()
    {
        // Clears both memory and the store, so a later RestoreAsync finds nothing.
        _s = null;
        await _store.SaveAsync(null);
        Changed?.Invoke();
    }

    public async Task ClearCompanyAsync()
    {
        // Without a session this does nothing and raises no event. Otherwise the token is kept and
        // only the company fields are cleared.
        if (_s is null) return;
        _s.CompanyId = null;
        _s.CompanyName = null;
        await _store.SaveAsync(_s);
        Changed?.Invoke();
    }

    // === HTTP ============================================================

    /// <summary>Sends an authenticated request, refreshing the token first
    /// when it is near expiry and once on a 401.</summary>
    public async Task<(HttpResponseMessage Response, string Body)> AuthorizedAsync(
        HttpMethod method, string url, object? body, CancellationToken ct = default)
    {
        // The refresh result is ignored; the request is sent with whatever token is present, and a
        // 401 is handled below.
        if (!TokenValid) await RefreshAsync();
        // Passing this token to RefreshAsync forces a refresh even though it still looks
        // unexpired. If another caller has already replaced it, RefreshAsync returns true without
        // a network call.
        var sent = AccessToken;
        var (resp, text) = await SendAsync(method, url, body, auth: true, ct);
        // Resends at most once, and only if the refresh succeeded.
        if (resp.StatusCode == HttpStatusCode.Unauthorized && await RefreshAsync(sent) == true)
            (resp, text) = await SendAsync(method, url, body, auth: true, ct);
        // A 401 that survives the retry, or one that could not be refreshed away, ends the
        // session.
        if (resp.StatusCode == HttpStatusCode.Unauthorized) await SignOutAsync();
        return (resp, text);
    }

    /// <summary>Authenticated send for a pre-built body (multipart upload).
    /// Content is a factory so a refresh-retry gets a fresh stream.</summary>
    public async Task<(HttpResponseMessage Response, string Body)> AuthorizedContentAsync(
        string url, Func<HttpContent> content, CancellationToken ct = default)
    {
        // Reads AccessToken on each attempt, so the resend picks up the refreshed token.
        async Task<(HttpResponseMessage Response, string Body)> SendOnce()
        {
            // The factory is called per attempt because the request disposes its content.
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content() };
            var token = AccessToken;
            if (!string.IsNullOrWhiteSpace(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            return (resp, text);
        }

        // Same refresh-and-retry flow as AuthorizedAsync, but without SendAsync's 120-second
        // limit, so only the caller's token and the HttpClient's own timeout apply.
        if (!TokenValid) await RefreshAsync();
        var sent = AccessToken;
        var (response, text) = await SendOnce();
        if (response.StatusCode == HttpStatusCode.Unauthorized && await RefreshAsync(sent) == true)
            (response, text) = await SendOnce();
        if (response.StatusCode == HttpStatusCode.Unauthorized) await SignOutAsync();
        return (response, text);
    }

    private async Task<(HttpResponseMessage Response, string Body)> SendAsync(
        HttpMethod method, string url, object? body, bool auth, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        if (auth)
        {
            var token = AccessToken;
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Import URLs are exempt from the 120-second limit; all other requests are cancelled after
        // it, even without a caller token.
        if (!url.Contains("api/bi/import", StringComparison.OrdinalIgnoreCase))
            linked.CancelAfter(TimeSpan.FromSeconds(120));
        var response = await _http.SendAsync(req, linked.Token);
        var text = await response.Content.ReadAsStringAsync(linked.Token);
        return (response, text);
    }

    /// <summary>
    /// False when the server refused the refresh, null when it could not be reached. A token the
    /// server turned away (<paramref name="rejected"/>) is refreshed even though it has not expired.
    /// </summary>
    private async Task<bool?> RefreshAsync(string? rejected = null)
    {
        // Callers queue here; a caller that waited finds the token already replaced and returns at
        // the check below.
        await _lock.WaitAsync();
        try
        {
            // Without a refresh token there is nothing to try, so the caller treats this as a
            // refusal.
            if (_s is null || string.IsNullOrWhiteSpace(_s.RefreshToken)) return false;
            if (TokenValid && _s.AccessToken != rejected) return true; // another caller already refreshed
            // Captured before the refresh so the company can be re-selected with the new token.
            var wantedCompany = _s.CompanyId;
            try
            {
                var body = new { refreshToken = _s.RefreshToken, applicationCode = AppConfig.AppCode, deviceName = "NorbezaMigrationHub/Windows" };
                // Sent without a bearer header, because the refresh token in the body is the
                // credential.
                var (r, text) = await SendAsync(HttpMethod.Post, AppConfig.AuthApiBaseUrl + "api/auth/refresh", body, auth: false);
                var (success, _, data) = Envelope(text);
                var accessToken = data is { } v ? Str(v, "accessToken") : null;
                if (!r.IsSuccessStatusCode || !success || string.IsNullOrWhiteSpace(accessToken)) return false;

                var d = data!.Value;
                _s.AccessToken = accessToken!;
                var rt = Str(d, "refreshToken");
                // The refresh token is replaced only when the server returns a new one; otherwise
                // the old one is reused.
                if (!string.IsNullOrEmpty(rt)) _s.RefreshToken = rt;
                _s.ExpiresAtUtc = Date(d, "expiresAtUtc") ?? ExpiryOf(accessToken!);
                // Saved before the re-select, so a failure there still leaves the refreshed token
                // stored.
                await _store.SaveAsync(_s);

                // apikey-auth tokens carry no company claim; re-select so the
                // refreshed session stays on the chosen company.
                if (wantedCompany is > 0)
                {
                    // auth: true sends the token just stored above.
                    var (sr, st) = await SendAsync(HttpMethod.Post,
                        AppConfig.ApiBaseUrl + $"api/app-onboarding/select/{wantedCompany}", null, auth: true);
                    var (ok, _, sd) = Envelope(st);
                    // If the re-select fails, the company-less token stays in use, CompanyId stays
                    // set and the method still returns true.
                    if (sr.IsSuccessStatusCode && ok && sd is { } sdv)
                    {
                        var t = Str(sdv, "accessToken");
                        if (!string.IsNullOrEmpty(t))
                        {
                            _s.AccessToken = t!;
                            _s.ExpiresAtUtc = Date(sdv, "expiresAtUtc") ?? ExpiryOf(t!);
                            await _store.SaveAsync(_s);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network failures return null, so RestoreAsync keeps the stored session.
                return null;
            }
        }
        finally { _lock.Release(); }
    }

    // === Helpers =========================================================

    private static string DeviceId()
    {
        // Created once as a 32-character hex GUID and kept in preferences, so every later sign-in
        // sends the same id.
        var id = Preferences.Default.Get("migrationhub.device", "");
        if (id.Length == 0)
        {
            id = Guid.NewGuid().ToString("N");
            Preferences.Default.Set("migrationhub.device", id);
        }
        return id;
    }

    /// <summary>
    /// The server's plain "Success" message counts as no message, so callers fall back to their own
    /// text.
    /// </summary>
    private static string? Clean(string? m)
        => string.IsNullOrWhiteSpace(m) || m == "Success" ? null : m;

    internal static (bool Success, string? Message, JsonElement? Data) Envelope(string text)
    {
        // Empty bodies, non-object JSON and parse errors all yield (false, null, null).
        if (string.IsNullOrWhiteSpace(text)) return (false, null, null);
        try
        {
            // Clone gives a root that is independent of the parsed document, which is then released.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement.Clone();
            if (root.ValueKind != JsonValueKind.Object) return (false, null, null);
            // Only a literal JSON true counts as success; "true" as a string or 1 does not.
            var success = Prop(root, "success") is { } v && v.ValueKind == JsonValueKind.True;
            var message = Str(root, "message");
            if (string.IsNullOrWhiteSpace(message) &&
                Prop(root, "errors") is { ValueKind: JsonValueKind.Array } errs && errs.GetArrayLength() > 0)
                message = errs[0].ValueKind == JsonValueKind.String
                    ? errs[0].GetString()
                    : Str(errs[0], "message");
            // A missing or null "data" becomes null, so callers can test it with a single pattern.
            var data = Prop(root, "data") is { } dv && dv.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
                ? dv : (JsonElement?)null;
            return (success, message, data);
        }
        catch { return (false, null, null); }
    }

    internal static JsonElement? Prop(JsonElement e, string name)
    {
        // Matches names case-insensitively and returns the first match; non-objects, including a
        // default element, give null.
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    internal static string? Str(JsonElement e, string n) => Prop(e, n) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    /// <summary>
    /// Numbers that are not whole or do not fit in an int give null.
    /// </summary>
    internal static int? Int(JsonElement e, string n) => Prop(e, n) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var i) ? i : null;
    internal static bool Bool(JsonElement e, string n) => Prop(e, n) is { ValueKind: JsonValueKind.True };
    /// <summary>
    /// Strings without an offset are read as UTC, and strings with one are converted to UTC.
    /// </summary>
    internal static DateTime? Date(JsonElement e, string n) =>
        Str(e, n) is { } s && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Reads the exp claim out of a JWT when expiresAtUtc was absent.</summary>
    private static DateTime? ExpiryOf(string jwt)
    {
        try
        {
            // A JWT is header.payload.signature; only the payload is needed.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            // Turns base64url into standard base64 so Convert.FromBase64String accepts it.
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. For example, length 10 gives (4 - 2) % 4 = 2 '='
            // characters, and length 12 gives (4 - 0) % 4 = 0.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            // exp is in Unix seconds; a missing or non-integer exp gives null, which TokenValid
            // treats as never expiring.
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var sec)
                ? DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime
                : null;
        }
        catch { return null; }
    }
}
