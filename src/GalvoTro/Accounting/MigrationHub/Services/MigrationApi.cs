using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GalvoTro.Accounting.MigrationHub.Engine;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// The small, fixed set of Norbeza backend endpoints the Migration Hub uses. Every call goes through
/// <see cref="AuthService.AuthorizedAsync"/>.
///
/// Setup routes, all under <c>/api/company-setup</c>:
///   financial-years            generated years with Exists/NeedsPeriods
///   financial-years/ensure     create (or confirm) a financial year
///   packages/jobs              start a ready-data package / track / cancel it
///   packages/schema            the sections this backend migrates
///
/// Masters, under <c>/api/AccountingMasters</c>:
///   ledger-accounts, account-groups on the current company.
///
/// Existing financial years, under <c>/api/finance</c>: financial-years.
/// </summary>
public sealed class MigrationApi
{
    public sealed record ApiResult(bool Ok, string? Message, JsonElement? Data, int Status = 200);

    private const string Base = "api/company-setup/";

    private readonly AuthService _auth;

    public MigrationApi(AuthService auth) => _auth = auth;

    // ---- package jobs -------------------------------------------------------------------------

    public Task<ApiResult> StartJobAsync(object package, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, Base + "packages/jobs", package, ct);

    public Task<ApiResult> GetJobAsync(Guid id, CancellationToken ct = default)
        => CallAsync(HttpMethod.Get, Base + $"packages/jobs/{id}", null, ct);

    public Task<ApiResult> CancelJobAsync(Guid id, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, Base + $"packages/jobs/{id}/cancel", null, ct);

    // ---- the single round trip every call shares ---------------------------------------------

    public async Task<ApiResult> CallAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            var (response, raw) = await _auth.AuthorizedAsync(method, AppConfig.ApiBaseUrl + path, body, ct);
            var (appOk, message, data) = AuthService.Envelope(raw);

            // A bare "Success" from the envelope is treated as no message, so callers show nothing
            // on ordinary success.
            if (string.IsNullOrWhiteSpace(message) || message == "Success")
                message = null;

            // Without a server-supplied message, surface the HTTP status and reason.
            if (!response.IsSuccessStatusCode && message == null)
                message = $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.";

            // Ok needs both a 2xx status and the envelope's own success flag; a 200 with a failed
            // envelope is still a failure.
            return new ApiResult(response.IsSuccessStatusCode && appOk, message, data, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks a request that never got an HTTP answer.
            return new ApiResult(false, "Unable to reach the Norbeza server. Check your internet connection.", null, 0);
        }
    }

    /// <summary>
    /// The canonical route returns every generated year plus Exists/NeedsPeriods. When it does not
    /// answer successfully, the existing years are listed instead and cannot be created from here.
    /// </summary>
    public async Task<(bool Ok, string? Message, List<FyChoice> Choices, bool CanCreate)>
        GetFinancialYearChoicesAsync(CancellationToken ct = default)
    {
        var r = await CallAsync(HttpMethod.Get, Base + "financial-years?years=10", null, ct);
        if (r.Ok)
        {
            // Entries with unparsable dates are dropped, and the rest are ordered newest first.
            var choices = Items(r.Data).Select(ParseChoice).Where(c => c is not null)
                .Select(c => c!).OrderByDescending(c => c.Start).ToList();
            return (true, null, choices, true);
        }

        var fallback = await GetFinancialYearsAsync(ct);
        // When the fallback listing works, the message explains why creation is unavailable;
        // otherwise the fallback error wins, then the first call's error.
        var message = fallback.Ok
            ? "This Norbeza server cannot create financial years for you yet - only existing years are listed."
            : fallback.Message ?? r.Message;

        // Listed years already exist, so each is marked Exists with 12 periods and no period work
        // pending.
        var fbChoices = fallback.Years.Select(y => new FyChoice(y.Start.Year, y.Name, y.Start, y.End,
            true, y.Id, false, false, 12, false)).ToList();
        return (fallback.Ok, message, fbChoices, false);
    }

    /// <summary>
    /// Asks the server to create (or confirm) the financial year starting in <paramref name="startYear"/>
    /// on the configured Norbeza company.
    /// </summary>
    public async Task<(bool Ok, string? Message, FyInfo? Fy)> EnsureFinancialYearAsync(int startYear, CancellationToken ct = default)
    {
        var r = await CallAsync(HttpMethod.Post, Base + "financial-years/ensure", new { startYear }, ct);
        if (!r.Ok || r.Data is not { } payload)
            return (false, r.Message ?? "The financial year could not be created.", null);

        // A success reply without a "year" object still returns Ok, with a null year.
        var year = AuthService.Prop(payload, "year") is { ValueKind: JsonValueKind.Object } y ? ParseChoice(y) : null;
        return (true, AuthService.Str(payload, "message"), year?.ToInfo());
    }

    // ---- the target's existing years (the per-company default) --------------------------------

    /// <summary>
    /// The not-closed, not-locked financial years on the target — the choices the operator
    /// can route imported openings into.
    /// </summary>
    public async Task<(bool Ok, string? Message, List<FyInfo> Years)> GetFinancialYearsAsync(CancellationToken ct = default)
    {
        var r = await CallAsync(HttpMethod.Get, "api/finance/financial-years?page=1&pageSize=100", null, ct);
        var years = new List<FyInfo>();

        foreach (var o in Items(r.Data))
        {
            if (AuthService.Bool(o, "isClosed") || AuthService.Bool(o, "isLocked"))
                continue;
            var id = AuthService.Int(o, "id");
            var start = AuthService.Str(o, "startDate");
            var end = AuthService.Str(o, "endDate");
            if (id is null
                || !Text.TryDate(start?[..Math.Min(10, start.Length)], out var sd)
                || !Text.TryDate(end?[..Math.Min(10, end.Length)], out var ed))
                continue;
            // Without a name or code, a year from 2024-04-01 to 2025-03-31 is labelled "2024-25".
            years.Add(new FyInfo(id.Value, AuthService.Str(o, "yearName") ?? AuthService.Str(o, "yearCode") ?? $"{sd:yyyy}-{ed:yy}", sd, ed));
        }

        // A failed call still returns an empty list, with Ok false and the call's message.
        return (r.Ok, r.Message, years.OrderByDescending(f => f.Start).ToList());
    }

    // ---- the target's masters (read-only) --------------------------------------------------

    /// <summary>
    /// The names and codes of every ledger and every group on the current company, plus which
    /// sections migrate on this backend (when the schema endpoint is present). Best-effort: a failed
    /// page simply leaves its collection empty.
    /// </summary>
    public async Task<TargetMasters> LoadTargetMastersAsync(CancellationToken ct = default)
    {
        var masters = new TargetMasters();

        var okLedgers = await PageNamesAsync("api/AccountingMasters/ledger-accounts", masters.Ledgers, ct);
        var okGroups = await PageNamesAsync("api/AccountingMasters/account-groups", masters.Groups, ct);
        // Loaded is set only when both the ledger and group lists could be read.
        masters.Loaded = okLedgers && okGroups;

        var schema = await CallAsync(HttpMethod.Get, Base + "packages/schema", null, ct);
        // ServerSections is left untouched when the schema call fails. Blank keys are dropped, and
        // lookups ignore case.
        if (schema.Ok && schema.Data is { } sd && AuthService.Prop(sd, "sections") is { ValueKind: JsonValueKind.Array } secs)
            masters.ServerSections = secs.EnumerateArray().Select(x => AuthService.Str(x, "key") ?? "").Where(k => k.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return masters;
    }

    private async Task<bool> PageNamesAsync(string path, HashSet<string> into, CancellationToken ct)
    {
        // PageSize 200, at most 60 pages.
        for (int page = 1; page <= 60; page++)
        {
            var r = await CallAsync(HttpMethod.Get, $"{path}?page={page}&pageSize=200", null, ct);
            // Returning true for a later page keeps what earlier pages added, so only a failed
            // first page reports the masters as unavailable.
            if (!r.Ok) return page > 1; // first page failing = no masters rights; later failure = partial

            var rows = Items(r.Data).ToList();
            var before = into.Count;

            // Every string property whose name contains "name" or "code" is collected, so both a
            // ledger's name and its code land in the same set.
            foreach (var o in rows)
                foreach (var prop in o.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.String &&
                        (prop.Name.Contains("name", StringComparison.OrdinalIgnoreCase) ||
                         prop.Name.Contains("code", StringComparison.OrdinalIgnoreCase)))
                        into.Add(Text.Clean(prop.Value.GetString()));

            // A short page means the list is exhausted; no growth also stops the loop, in case the
            // server ignores the page number and repeats the same rows. At most 60 pages of 200
            // rows, 12,000 in all, are read.
            if (rows.Count < 200 || into.Count == before) break; // exhausted / no growth
        }
        return true;
    }

    /// <summary>
    /// Pulls the row objects out of the backend's inconsistent envelopes: sometimes <c>data</c> is
    /// the array itself, sometimes it wraps <c>data</c>/<c>items</c>.
    /// </summary>
    internal static IEnumerable<JsonElement> Items(JsonElement? data)
    {
        if (data is not { } d) yield break;

        JsonElement arr;
        // Checked in order: the payload itself, then its "data" array, then its "items" array.
        if (d.ValueKind == JsonValueKind.Array)
            arr = d;
        else if (AuthService.Prop(d, "data") is { ValueKind: JsonValueKind.Array } inner)
            arr = inner;
        else if (AuthService.Prop(d, "items") is { ValueKind: JsonValueKind.Array } items)
            arr = items;
        else yield break;

        // Non-object entries in the array are skipped, so callers can read properties without
        // checking the kind.
        foreach (var row in arr.EnumerateArray())
            if (row.ValueKind == JsonValueKind.Object)
                yield return row;
    }

    private static FyChoice? ParseChoice(JsonElement o)
    {
        var start = AuthService.Str(o, "startDate");
        var end = AuthService.Str(o, "endDate");
        if (!Text.TryDate(start?[..Math.Min(10, start.Length)], out var sd)
            || !Text.TryDate(end?[..Math.Min(10, end.Length)], out var ed))
            return null;

        var startYear = AuthService.Int(o, "startYear") ?? sd.Year;
        // The fallback label here carries a prefix, for example "FY 2024-25".
        var name = AuthService.Str(o, "yearName") ?? AuthService.Str(o, "yearCode") ?? $"FY {sd:yyyy}-{ed:yy}";
        return new FyChoice(startYear, name, sd, ed,
            AuthService.Bool(o, "exists"), AuthService.Int(o, "id"),
            AuthService.Bool(o, "isClosed"), AuthService.Bool(o, "isLocked"),
            AuthService.Int(o, "periodCount") ?? 0, AuthService.Bool(o, "needsPeriods"));
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- financial-year choices (existing + creatable) ------------------------------------

    public sealed record FyChoice(int StartYear, string Name, DateOnly Start, DateOnly End,
        bool Exists, int? Id, bool Closed, bool Locked, int Periods, bool NeedsPeriods)
    {
        /// <summary>
        /// A choice with no server id cannot become an FyInfo and yields null.
        /// </summary>
        public FyInfo? ToInfo() => Id is { } id ? new FyInfo(id, Name, Start, End) : null;
    }
}
