using System.Text.Json;
using System.Text.Json.Nodes;

namespace UploadFlow;

/// <summary>
/// Every importer call, and nothing but them: the spreadsheet importer, the
/// financial years, Books and Records, and the saving jobs.
/// </summary>
public sealed class UploadClient
{
    private IUploadHost _host;
    public UploadClient(IUploadHost host) { _host = host; }

    const string Bi = "api/bi/import";
    const string Books = "api/company-setup";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The server's envelope, with its <c>data</c> read into T. A refusal, an
    /// empty answer and an unreadable answer each come back as an error.
    /// </summary>
    static Answer<T> Read<T>(UploadReply reply) where T : class
    {
        // A refusal keeps the server's own message when it sent one, and falls back to a generic
        // text otherwise.
        if (!reply.Ok) return new Answer<T>(null, reply.Message ?? "The server did not accept the request.");
        // A missing, undefined or JSON null data field counts as an empty answer, not as a value.
        if (reply.Data is not { } data || data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return new Answer<T>(null, reply.Message ?? "The server sent nothing back.");
        try
        {
            // A deserialised null is also turned into an error, so an ok Answer always carries a
            // value.
            return data.Deserialize<T>(Json) is { } value
                ? new Answer<T>(value, null)
                : new Answer<T>(null, "The server sent nothing back.");
        }
        catch (JsonException)
        {
            // Only a shape mismatch is caught here. Other exceptions reach the caller.
            return new Answer<T>(null, "The server answered in a form this version does not understand. Update the app.");
        }
    }

    async Task<Answer<T>> GetAsync<T>(string path, CancellationToken ct = default) where T : class =>
        Read<T>(await _host.SendAsync("GET", path, null, ct));

    async Task<Answer<T>> PostAsync<T>(string path, object? body, CancellationToken ct = default) where T : class =>
        Read<T>(await _host.SendAsync("POST", path, body, ct));

    // ── Financial years ────────────────────────────────────────────────

    /// <summary>The books' financial years, the last ten.</summary>
    public Task<Answer<List<YearChoice>?>> YearsAsync() =>
        GetAsync<List<YearChoice>?>($"{Books}/financial-years?years=10");

    /// <summary>
    /// Create the financial year starting at the given year. Returns the server's
    /// refusal, or null.
    /// </summary>
    public async Task<string?> EnsureYearAsync(int startYear)
    {
        // This goes through SendAsync rather than PostAsync because only acceptance matters. Read
        // would report a reply with no data as an error.
        var reply = await _host.SendAsync("POST", $"{Books}/financial-years/ensure", new { startYear });
        return reply.Ok ? null : reply.Message ?? "The financial year could not be created.";
    }

    // ── Spreadsheet import ─────────────────────────────────────────────

    /// <summary>The field names the server knows for a format.</summary>
    public Task<Answer<List<BiField>?>> BiFieldsAsync(string format) =>
        GetAsync<List<BiField>?>($"{Bi}/fields?format={format}");

    /// <summary>
    /// Detection sends the file with no extra form fields.
    /// </summary>
    public async Task<Answer<BiDetection>> BiDetectAsync(string name, byte[] content) =>
        Read<BiDetection>(await _host.PostFileAsync($"{Bi}/detect", name, content,
            new Dictionary<string, string>()));

    /// <summary>
    /// Upload a file as a new batch, with its format, sheet, default type and,
    /// when given, the financial year it belongs to.
    /// </summary>
    public async Task<Answer<BiReview>> BiStartAsync(string name, byte[] content,
        string format, string sheet, string defaultType, string op, YearChoice? year = null)
    {
        // Format and sheet are always sent. The other fields are added only when they have a
        // value.
        var query = new Dictionary<string, string>
        {
            ["format"] = format,
            ["sheet"] = sheet,
        };
        if (!string.IsNullOrEmpty(defaultType)) query["defaultType"] = defaultType;
        if (year is not null)
        {
            // The year bounds go as year-month-day text, alongside the year's name.
            query["yearFrom"] = year.StartDate.ToString("yyyy-MM-dd");
            query["yearTo"] = year.EndDate.ToString("yyyy-MM-dd");
            query["yearName"] = year.YearName;
        }
        return Read<BiReview>(await _host.PostFileAsync($"{Bi}?op={op}", name, content, query));
    }

    public Task<Answer<BiReview>> BiReviewAsync(long batch) => GetAsync<BiReview>($"{Bi}/{batch}");

    public async Task<Answer<BiReview>> BiChangeAsync(long batch, object change, string op) =>
        Read<BiReview>(await _host.SendAsync("PUT", $"{Bi}/{batch}?op={op}", change));

    /// <summary>
    /// Pages are always 25 rows. The status filter is left off when null or empty.
    /// </summary>
    public Task<Answer<Page<BiRow>>> BiRowsAsync(long batch, string? status, int page) =>
        GetAsync<Page<BiRow>>($"{Bi}/{batch}/rows?page={page}&pageSize=25"
            + (string.IsNullOrEmpty(status) ? "" : "&status=" + status));

    public Task<Answer<BiBatch>> BiCommitAsync(long batch, bool replacePeriod, string op) =>
        PostAsync<BiBatch>($"{Bi}/{batch}/commit?op={op}", new { replacePeriod });

    /// <summary>
    /// An empty object is posted as the body, so the request still carries one.
    /// </summary>
    public Task<Answer<BiBatch>> BiUndoAsync(long batch) => PostAsync<BiBatch>($"{Bi}/{batch}/undo", new { });

    /// <summary>
    /// Any failure collapses to null. Callers cannot tell a failed poll from an empty one.
    /// </summary>
    public async Task<Progress?> BiProgressAsync(string op, long after) =>
        (await GetAsync<Progress>($"{Bi}/progress/{op}?after={after}")).Value;

    // ── Books and Records ──────────────────────────────────────────────

    public Task<Answer<List<BooksSection>?>> BooksSectionsAsync() =>
        GetAsync<List<BooksSection>?>($"{Books}/upload/sections");

    /// <summary>
    /// Prepare Books and Records from a workbook, sending the person's choices
    /// along when there are any.
    /// </summary>
    public async Task<Answer<BooksPlan?>> BooksPrepareAsync(string name, byte[] content,
        IReadOnlyCollection<BooksChoice> choices)
    {
        var query = new Dictionary<string, string>();
        // The choices travel as one JSON text in a single form field. The key is omitted entirely
        // when there are none.
        if (choices.Count > 0)
            query["choices"] = JsonSerializer.Serialize(choices, Json);
        return Read<BooksPlan?>(await _host.PostFileAsync($"{Books}/upload/prepare", name, content, query));
    }

    // ── Saving, behind a job ───────────────────────────────────────────

    /// <summary>Start saving a package as a job on the server.</summary>
    public Task<Answer<Job?>> StartJobAsync(JsonObject package) =>
        PostAsync<Job?>(Books + "/packages/jobs", package);

    public Task<Answer<Job?>> JobAsync(Guid id) => GetAsync<Job?>($"{Books}/packages/jobs/{id}");

    public Task<Answer<Job?>> CancelJobAsync(Guid id) => PostAsync<Job?>($"{Books}/packages/jobs/{id}/cancel", new { });
}
