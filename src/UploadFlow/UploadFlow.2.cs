using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UploadFlow;

/// <summary>
/// Folds the wire's <see cref="Progress"/> and <see cref="Job"/> records into the bound
/// state. The live log is <b>appended, not replaced</b>: only feed items newer than the
/// last one applied are added, newest first, and the list is capped at eighty lines.
/// </summary>
public sealed class LiveState
{
    /// <summary>Apply a live job's wire progress.</summary>
    public void Apply(Progress p)
    {
        Stage = p.Stage;
        Done = p.Done;
        Total = p.Total;
        Ok = p.Ok;
        Fixed = p.Fixed;
        Warnings = p.Warnings;
        Errors = p.Errors;
        Skipped = p.Skipped;
        // All-zero counts hide the per-kind totals.
        ShowCounts = p.Ok + p.Fixed + p.Warnings + p.Errors + p.Skipped > 0;
        // The stage list is replaced wholesale by the wire's list, not merged.
        Stages.Clear();
        Stages.AddRange(p.Stages);
        // Only items with a sequence above LastSequence are applied, so a feed the wire resends is
        // not added twice. Each goes to the front, so the wire's last item ends up on top.
        // LastSequence takes the sequence of the last item applied.
        foreach (var item in p.Feed.Where(f => f.Sequence > LastSequence))
        {
            Feed.Insert(0, item);
            LastSequence = item.Sequence;
        }
        // With 85 lines, the 5 oldest from index 80 onward are dropped.
        if (Feed.Count > 80) Feed.RemoveRange(80, Feed.Count - 80);
    }

    /// <summary>
    /// Fold a background parse's <see cref="Job"/> status line into the same live state.
    /// <para>
    /// The stage the operator reads is the job's own; stages are only recorded when they
    /// <em>change</em>. While the stage holds, progress in completed rows is logged as Ok.
    /// </para>
    /// </summary>
    public void Apply(Job job)
    {
        // A queued job always reads as waiting, whatever its stage; a null stage falls back to
        // "Working".
        var stage = job.Status == "Queued" ? "Waiting in the queue" : job.Stage ?? "Working";
        if (Stages.Count == 0 || Stages[Stages.Count - 1] != stage)
        {
            Stages.Add(stage);
            // Locally made lines are numbered from _own, which is separate from LastSequence, so
            // they do not move the wire filter.
            Feed.Insert(0, new FeedItem(++_own, "Stage", null, stage));
        }
        else if (job.RowsDone > Done)
        {
            // This is logged only when the stage is unchanged and rows advanced, for example Done
            // 200 and RowsDone 450. On a stage change, row progress adds no line.
            Feed.Insert(0, new FeedItem(++_own, "Ok", null, $"{job.RowsDone:N0} of {job.RowsTotal:N0} records"));
        }
        // Runs before Done is overwritten below, because the Ok branch compares the new row count
        // against the previous Done. The cap trims the oldest lines from the tail.
        if (Feed.Count > 80) Feed.RemoveRange(80, Feed.Count - 80);
        (Stage, Done, Total) = (stage, job.RowsDone, job.RowsTotal);
    }
    /// <summary>
    /// Starts at 0, so the first local line is numbered 1.
    /// </summary>
    private long _own;

    /// <summary>Records processed so far.</summary>
    public int Done { get; set; }
    /// <summary>Total records, when known.</summary>
    public int Total { get; set; }
    /// <summary>Whether the per-kind counts are worth showing.</summary>
    public bool ShowCounts { get; set; }
    /// <summary>Live state title.</summary>
    public string Title { get; set; } = "";
    /// <summary>Current stage.</summary>
    public string Stage { get; set; } = "Starting";
    /// <summary>When the live state was created (UTC).</summary>
    public DateTime Started { get; } = DateTime.UtcNow;
    /// <summary>Stages seen so far.</summary>
    public List<string> Stages { get; } = new();

    // Live state: counters, feed, last sequence.
    /// <summary>Per-outcome counts for the feed.</summary>
    public int Ok, Fixed, Warnings, Errors, Skipped;
    /// <summary>Most recent live feed lines (newest first).</summary>
    public List<FeedItem> Feed { get; } = new();
    /// <summary>Highest FeedItem sequence already applied.</summary>
    public long LastSequence { get; private set; }
}

// ========================================================================================
//  THE HOST CONTRACT.
// ========================================================================================

/// <summary>
/// One company as the host chooser lists it.
/// </summary>
public sealed record UploadCompany(int Id, string Name, string Code, bool IsActive, string? Note = null);

/// <summary>
/// One upload file handed to a mounted workflow by the host that opened it.
/// </summary>
public sealed record UploadSourceFile(
    string Title,
    string Name,
    byte[] Content,
    string? Format = null,
    string? DefaultType = null);

/// <summary>
/// What the host's decoder made of an uploaded file: its content, or why it was refused.
/// </summary>
public sealed record DecodedUpload(byte[] Content, string? Error);

/// <summary>
/// One reply off the host channel.
/// </summary>
public sealed record UploadReply(bool Ok, string? Message, JsonElement? Data);

/// <summary>
/// What a host provides to the upload workflows: the operator's companies and the
/// company choice, authenticated requests and file posts to the server, and optional
/// downloads, source files and routes.
/// </summary>
public interface IUploadHost
{
    /// <summary>The company this host works within; <c>null</c> when none is set.</summary>
    int? CompanyId { get; }

    /// <summary>Whether the host owns the company choice. Defaults to <c>true</c>.</summary>
    bool ChoosesCompany => true;

    /// <summary>The operator's companies, for the host-owned choice. <c>Message</c> is
    /// set when they could not be loaded.</summary>
    Task<(List<UploadCompany> Companies, string? Message)> CompaniesAsync(CancellationToken ct = default);

    /// <summary>Persist the host-owned company choice. A failure is surfaced.</summary>
    Task<string?> SelectCompanyAsync(UploadCompany company, CancellationToken ct = default);

    /// <summary>Send to the server with the operator's token.</summary>
    Task<UploadReply> SendAsync(string method, string path, object? body = null, CancellationToken ct = default);

    /// <summary>Post one file to the server with the operator's token, along with the
    /// given fields.</summary>
    Task<UploadReply> PostFileAsync(
        string path,
        string fileName,
        byte[] content,
        IReadOnlyDictionary<string, string> fields,
        CancellationToken ct = default);

    /// <summary>Decode an uploaded file; a body that is not what its name says is refused
    /// with the reason in <c>Error</c>.</summary>
    DecodedUpload DecodeUpload(string name, byte[] content);

    /// <summary>Whether a download is possible at all. Defaults to <c>false</c>.</summary>
    bool CanDownload => false;

    /// <summary>Download through the host. Returns whether it could; the default
    /// answers <c>false</c>.</summary>
    Task<bool> DownloadAsync(string path, string fileName) => Task.FromResult(false);

    /// <summary>Source files the host handed over. Empty by default.</summary>
    IReadOnlyList<UploadSourceFile> SourceFiles => Array.Empty<UploadSourceFile>();

    /// <summary>Where the migration wizard runs, as an HREF; <c>null</c> by default.</summary>
    string? MigrationWizardHref => null;

    /// <summary>A host route that shows the results for the given destination;
    /// <c>null</c> by default.</summary>
    string? ResultsHref(string destination) => null;
}
