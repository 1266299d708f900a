using System.Net.Http.Json;
using System.Text.Json;
using GalvoTro.Accounting.MigrationHub.Engine;
using UploadFlow;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// Hub-side face of our UploadFlow step: the companies and the files come from this
/// app's own session; sending goes through the same authorised calls as the rest of
/// the company API.
/// </summary>
public sealed class HubUploadHost(AuthService auth, MigrationApi api, MigrationSession session)
    : IUploadHost
{
    // The file this step produced is built already; rebuilding it for every render would
    // be wasted work, so hold onto it until something it depends on changes.
    private object? _prepared;
    private List<UploadSourceFile> _files = [];

    /// <summary>
    /// Null whenever no company is selected.
    /// </summary>
    public int? CompanyId => auth.HasCompany ? auth.CompanyId : null;

    // We are already one screen away: the migration wizard is where people decide what
    // to import into.
    public string MigrationWizardHref => "source";

    // This is the hub getting handed the files – there is nothing of ours to show for
    // where those files land.
    public string? ResultsHref(string destination) => null;

    public async Task<(List<UploadCompany> Companies, string? Message)> CompaniesAsync(
        CancellationToken ct = default)
    {
        var (ok, error, companies) = await auth.GetCompaniesAsync();

        // The error is set only when the load failed, with a generic text if none was given.
        return ([.. companies.Select(c => new UploadCompany(
            c.Id, c.Name, c.Code, c.IsActive,
            // Completed setup is the normal case and needs no label at all.
            string.Equals(c.SetupStatus, "Completed", StringComparison.OrdinalIgnoreCase)
                ? null : "setup pending"))], ok ? null : error ?? "Could not load your companies.");
    }

    public async Task<string?> SelectCompanyAsync(UploadCompany company, CancellationToken ct = default)
    {
        // Captured before the switch so the comparison is against the previously selected company.
        var changed = auth.CompanyId != company.Id;
        var picked = await auth.SelectCompanyAsync(company.Id);
        // On failure the session is left untouched.
        if (!picked.Success) return picked.Message ?? "Could not select that company.";

        // A different company is a different place to put this data: the work already
        // loaded here, and which financial year it belonged to, no longer fits.
        if (changed)
        {
            session.Fy = null;
            session.FyChoices = [];
            session.FinancialYears = [];
            session.Server = null;
            session.Notify();
        }
        return null;
    }

    public async Task<UploadReply> SendAsync(string method, string path, object? body = null,
        CancellationToken ct = default)
    {
        var reply = await api.CallAsync(new HttpMethod(method), path, body, ct);
        // A 404 with no data means the endpoint itself is missing; a 404 that carries data keeps
        // the server's own message.
        return new UploadReply(reply.Ok, reply.Status == 404 && !reply.Data.HasValue
                ? reply.Message ?? "This Norbeza server does not take these uploads yet."
                : reply.Message, reply.Data);
    }

    // A documents import is a multipart upload, and the migration's own reply mechanics
    // do not cover those – but the sign-in, its refresh and the server choice all do.
    public async Task<UploadReply> PostFileAsync(string path, string fileName, byte[] content,
        IReadOnlyDictionary<string, string> fields, CancellationToken ct = default)
    {
        try
        {
            var (response, raw) = await auth.AuthorizedContentAsync(
                AppConfig.ApiBaseUrl + path,
                () =>
                {
                    // Returns a new form on every call, so a repeated send never reuses content
                    // that was already sent.
                    var form = new MultipartFormDataContent { { new ByteArrayContent(content), "file", fileName } };
                    foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
                    return form;
                }, ct);

            var (ok, error, data) = AuthService.Envelope(raw);
            // Success needs both an HTTP success status and an ok envelope.
            return response.IsSuccessStatusCode && ok
                ? new UploadReply(true, null, data)
                : new UploadReply(false,
                    response.StatusCode == System.Net.HttpStatusCode.NotFound
                        ? "This Norbeza server does not take these uploads yet."
                        : string.IsNullOrWhiteSpace(error)
                            ? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}."
                            : error, data);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new UploadReply(false, "Unable to reach the Norbeza server. Check your internet connection.", null);
        }
    }

    /// <summary>
    /// Checks what an upload holds: a .xlsx must be a workbook package with a workbook in it, and any
    /// other file is taken as CSV text unless it holds NUL bytes; else the file is refused with the reason.
    /// </summary>
    public DecodedUpload DecodeUpload(string name, byte[] content)
    {
        if (Path.GetExtension(name).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(content));
                return zip.GetEntry("xl/workbook.xml") is null
                    ? new(content, $"{name} is not an Excel workbook: it holds no sheets.")
                    : new(content, null);
            }
            catch (InvalidDataException)
            {
                return new(content, $"{name} is not an Excel workbook, though its name says so.");
            }
        }
        return content.Contains((byte)0)
            ? new(content, $"{name} is not a text file, though its name says CSV.")
            : new(content, null);
    }

    // What the hub files are built from: the exports this app already knows how to make.
    public IReadOnlyList<UploadSourceFile> SourceFiles
    {
        get
        {
            // The cache is keyed on the identity of session.Build, not its contents: only a new
            // Build object triggers a rebuild, and changes to other session fields alone do not.
            if (ReferenceEquals(_prepared, session.Build)) return _files;
            // Recorded before the HasSource check, so an empty list is also cached for this Build.
            _prepared = session.Build;
            _files = [];
            if (!session.HasSource) return _files;

            Add("Bills", "A", InsightsExport.BusinessData(
                session.Mappings, session.Read?.FromDate, InsightsExport.MaxRows));
            Add("Vouchers", "B", InsightsExport.AccountData(
                session.Mappings, InsightsExport.MaxRows));
            return _files;
        }
    }

    private void Add(string what, string format, List<InsightsFile> files)
    {
        // Part numbers are one-based and only appear when there are several files, e.g. three
        // files give "Bills from X, part 2 of 3 · 12,345 rows".
        foreach (var (file, part) in files.Select((f, i) => (f, i)))
            _files.Add(new UploadSourceFile(
                $"{what} from {session.SourceName}{(files.Count > 1 ? $", part {part + 1} of {files.Count}" : "")}"
                + $" · {file.Rows:N0} rows",
                file.Name, file.Content, format, null));
    }
}

/// <summary>One accounting feed earlier, as the server reports it.</summary>
public sealed record InsightsBatch(long BatchId, string DataSource, string FileName,
    string Status, int RowsLoaded, int RowsRejected,
    string? PeriodFrom, string? PeriodTo, DateTime CreatedOn);

/// <summary>
/// Direct calls to the report server for listing the accounting feeds sent to it and
/// taking them back.
/// </summary>
public sealed class InsightsApi(MigrationApi api)
{
    public sealed record Result<T>(bool Ok, string Message, T? Value);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const string Base = "api/bi/import";

    private async Task<Result<T>> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var reply = await api.CallAsync(method, path, body, ct);
        // A reply that is ok but carries no data still counts as a failure.
        if (!reply.Ok || reply.Data is not { } data)
            return new(false,
                reply.Status == 404
                    ? "This Norbeza server does not take Business Insights uploads yet."
                    : reply.Message ?? "The server did not accept the request.", default);

        // A body of an unexpected shape is reported as a failed result instead of throwing.
        try { return new(true, reply.Message, data.Deserialize<T>(Json)); }
        catch (JsonException) { return new(false, "The server answered in a form this version does not understand. Update the app.", default); }
    }

    public Task<Result<InsightsBatch>> UndoAsync(long batchId, CancellationToken ct = default) =>
        CallAsync<InsightsBatch>(HttpMethod.Post, $"{Base}/{batchId}/undo", new { }, ct);

    public Task<Result<List<InsightsBatch>>> HistoryAsync(CancellationToken ct = default) =>
        CallAsync<List<InsightsBatch>>(HttpMethod.Get, $"{Base}/batches", null, ct);
}
