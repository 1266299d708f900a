/*
 * Runs one import job from the current session. It checks the plan's size, sends a package and
 * retries while the server reports busy, then polls the job with a slowly growing delay until it
 * leaves the Queued, Running or Compensating states. Progress reaches the caller as RunProgress
 * reports. Cancelling before submission just returns; cancelling while polling also asks the
 * server to cancel the job. The finished job JSON becomes a ServerOutcome whose issues carry the
 * user's field names and row locations, and every outcome, early failures included, is stamped
 * with the session's package hash so a later plan change can be detected.
 */
using System.Text.Json;
using GalvoTro.Accounting.MigrationHub.Engine;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// Percent is -1 while reconnecting after a failed poll, so it is not always a 0 to 100 value.
/// </summary>
public sealed record RunProgress(string Stage, int Percent, string? Detail = null);

/// <summary>
/// Drives one upload against Norbeza: submit → poll → translate the committed result back into
/// the same validation model the local preview uses, so errors point at spreadsheet rows.
/// </summary>
public sealed class MigrationRunner(MigrationApi api, MigrationSession s)
{
    public const int MaxRecords = 50_000; // Norbeza's limit per import job

    /// <summary>
    /// Expected failures come back as an outcome with Failure set rather than as an exception. The
    /// hash is taken before submitting so the result can later be compared with CurrentHash and
    /// dropped if the plan has changed.
    /// </summary>
    public async Task<ServerOutcome> RunAsync(bool dryRun, IProgress<RunProgress> progress, CancellationToken ct)
    {
        var build = s.Build;
        var fy = s.Fy;
        var hash = s.CurrentHash();
        if (build is null || fy is null)
            return Fail("Choose a financial year and map at least one table first.", hash);
        // Checked before any package is built, so an oversized plan is never sent.
        if (build.Rows.Count > MaxRecords)
            return Fail($"This migration has {build.Rows.Count:N0} records; Norbeza accepts up to {MaxRecords:N0} per import. Migrate it in parts (for example one period at a time).", hash);

        var package = PackageBuilder.ToPackage(build, fy.Id, fy.Start, dryRun, s.Settings.DuplicateMode, s.Settings.MissingItemPolicy);

        progress.Report(new RunProgress(dryRun ? "Sending to Norbeza for checking" : "Sending to Norbeza", 2));
        // While Norbeza is busy with another import we wait and tell the user why instead of
        // failing - a busy answer must read as progress, never as an error.
        Guid jobId = default;
        string? startError = null;
        // Up to six submissions, and each busy answer (409 or 503) waits ten seconds, so at most
        // about a minute of waiting. Example: six busy answers in a row leave jobId at default and
        // startError null, which gives the "try again in a few minutes" message.
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var started = await api.StartJobAsync(package, ct);
            // Success needs both an OK response and an id that parses as a Guid; an OK answer
            // without one falls through to the error branch below with the server's message.
            if (started.Ok && started.Data is { } sd && Guid.TryParse(AuthService.Str(sd, "id"), out jobId))
                break;
            if (started.Status is 409 or 503)
            {
                progress.Report(new RunProgress("Waiting for Norbeza to finish another import", 2, started.Message));
                try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
                catch (OperationCanceledException) { return Fail("Cancelled.", hash); }
                continue;
            }
            // Status 0 is treated as no response at all, hence "nothing was sent"; any other
            // non-busy status ends the retries at once.
            startError = started.Status is 0 ? "Could not reach Norbeza. Nothing was sent. Check your connection and try again."
                       : started.Status is 413 ? started.Message ?? "The package is too large for one import."
                       : started.Message ?? "Norbeza did not accept the request.";
            break;
        }
        if (jobId == default)
            return Fail(startError ?? "Norbeza is busy with other imports. Try again in a few minutes.", hash);

        // The poll delay starts at 1.5 s and grows by 250 ms per poll up to 4 s: 1500, 1750, and
        // so on, reaching 4000 on the eleventh wait.
        var delay = 1500;
        // Counts consecutive failed polls and is reset after each good response.
        var lost = 0;
        JsonElement job;
        string status;
        for (;;)
        {
            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException)
            {
                // CancellationToken.None is used because ct is already cancelled, and a failing
                // cancel request is ignored so the user still gets the cancelled outcome.
                try { await api.CancelJobAsync(jobId, CancellationToken.None); } catch { }
                return Fail(dryRun ? "Check cancelled." : "Import cancelled - Norbeza rolls back anything it had started.", hash);
            }
            delay = Math.Min(delay + 250, 4000);

            var polled = await api.GetJobAsync(jobId, ct);
            if (!polled.Ok || polled.Data is not { } data)
            {
                // Only network failures (status 0) and 5xx answers are retried, up to 20 in a row;
                // the 21st, or any other failed status, ends the run.
                if (polled.Status >= 500 || polled.Status == 0)
                {
                    if (++lost <= 20) { progress.Report(new RunProgress("Reconnecting to Norbeza…", -1)); continue; }
                }
                return Fail(polled.Message ?? "Lost contact with Norbeza while the job was running. Open the company in Norbeza to check whether it finished.", hash);
            }
            job = data;
            lost = 0;

            // A missing status becomes an empty string, which is not an active state, so the loop
            // ends and the job is parsed as finished.
            status = AuthService.Str(job, "status") ?? "";
            var percent = AuthService.Int(job, "percent") ?? 0;
            var stage = AuthService.Str(job, "stage");

            // Queued is its own visible state - say so rather than showing a generic spinner.
            if (status == "Queued")
                progress.Report(new RunProgress("Waiting in Norbeza's queue", 3, $"Position {AuthService.Int(job, "queuePosition") ?? 0}"));
            else if (status is "Running" or "Compensating")
                progress.Report(new RunProgress(stage ?? "Working", Math.Max(5, percent),
                    $"{AuthService.Int(job, "rowsDone"):N0} of {AuthService.Int(job, "rowsTotal"):N0} records"));
            if (status is not ("Queued" or "Running" or "Compensating")) break;
        }

        var o = Parse(job, build, hash);
        // ??= only fills Failure when Parse found no job error, so the server's own text wins.
        if (status == "Cancelled") o.Failure ??= "The job was cancelled.";
        if (status == "Failed") o.Failure ??= AuthService.Str(job, "error") ?? "The import failed and was rolled back.";
        // Reported for every job that leaves the poll loop, failed or cancelled ones included.
        progress.Report(new RunProgress("Done", 100));
        return o;
    }

    /// <summary>
    /// Used for failures before or during the run; no sections or issues are filled in.
    /// </summary>
    private static ServerOutcome Fail(string message, string hash) => new() { Success = false, Failure = message, PackageHash = hash };

    // --- reading a committed result ---------------------------------------------

    // Norbeza reports the target entity's field names while the user uploaded their own.
    // Swap them back so a message about "LegalName" is about their "Name".
    private static readonly Dictionary<string, string> FieldMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LegalName"] = "Name", ["ProductName"] = "Name", ["LedgerName"] = "Name", ["GroupName"] = "Name",
        ["ProductCode"] = "Code", ["LedgerCode"] = "Code", ["GroupCode"] = "Code",
        ["ParentGroup"] = "Group", ["Uom"] = "Unit", ["Quantity"] = "Qty",
        ["Party"] = "PartyCode", ["Amount"] = "Pending", ["Debit"] = "OpeningDebit", ["Credit"] = "OpeningCredit",
    };

    /// <summary>
    /// Without a result object the run counts as failed and Failure holds only the job's error
    /// text, if any. Otherwise totals, per-section counts and issue lists are read, with missing
    /// counts defaulting to 0 and missing totals left null.
    /// </summary>
    private static ServerOutcome Parse(JsonElement job, BuildResult build, string hash)
    {
        var o = new ServerOutcome { PackageHash = hash, Failure = AuthService.Str(job, "error") };
        if (AuthService.Prop(job, "result") is not { ValueKind: JsonValueKind.Object } res) { o.Success = false; return o; }

        o.Success = AuthService.Bool(res, "success");
        o.Committed = AuthService.Bool(res, "committed");
        o.Summary = AuthService.Str(res, "summary");
        o.ErrorCount = AuthService.Int(res, "errorCount") ?? 0;
        o.WarningCount = AuthService.Int(res, "warningCount") ?? 0;
        if (AuthService.Prop(res, "totalDebit") is { ValueKind: JsonValueKind.Number } d) o.TotalDebit = d.GetDecimal();
        if (AuthService.Prop(res, "totalCredit") is { ValueKind: JsonValueKind.Number } c) o.TotalCredit = c.GetDecimal();

        if (AuthService.Prop(res, "sections") is { ValueKind: JsonValueKind.Array } secs)
            foreach (var sec in secs.EnumerateArray())
                o.Sections.Add(new SectionOutcome
                {
                    Name = AuthService.Str(sec, "name") ?? "", Rows = AuthService.Int(sec, "rows") ?? 0,
                    Created = AuthService.Int(sec, "created") ?? 0, Updated = AuthService.Int(sec, "updated") ?? 0,
                    Skipped = AuthService.Int(sec, "skipped") ?? 0, Status = AuthService.Str(sec, "status") ?? "",
                    Summary = AuthService.Str(sec, "summary"),
                });

        // ToDictionary throws if two built rows share an Id, so ids must be unique within the
        // build.
        var byId = build.Rows.ToDictionary(r => r.Id);
        void Collect(string prop, Severity sev)
        {
            if (AuthService.Prop(res, prop) is not { ValueKind: JsonValueKind.Array } arr) return;
            foreach (var e in arr.EnumerateArray())
            {
                // A missing row number becomes 0; when no built row matches, the issue keeps its
                // message but has no RowId, location or value.
                var rowId = AuthService.Int(e, "row") ?? 0; byId.TryGetValue(rowId, out var row);
                var raw = AuthService.Str(e, "field"); var section = AuthService.Str(e, "section") ?? "";
                // Voucher fields are kept as sent. Other sections swap the server's name back
                // through FieldMap, or keep it when unmapped: LedgerCode becomes Code, while an
                // unknown Notes stays Notes.
                var field = raw is null ? null : section == "Vouchers" ? raw : FieldMap.GetValueOrDefault(raw, raw);
                o.Issues.Add(new Issue { Severity = sev, Source = "Norbeza", Section = section, RowId = row?.Id, Field = field,
                    Message = AuthService.Str(e, "message") ?? "", Where = row?.Where, Value = row is null || field is null ? null : row.Get(field) });
            }
        }
        Collect("errors", Severity.Error);
        Collect("warnings", Severity.Warning);
        // Raises the count to at least the number of listed errors, e.g. a reported errorCount of
        // 2 with 3 entries in errors gives 3; a larger reported count is kept.
        if (o.ErrorCount < o.Issues.Count(i => i.Severity == Severity.Error)) o.ErrorCount = o.Issues.Count(i => i.Severity == Severity.Error);
        // An unsuccessful result with no errors and no failure text still gets ErrorCount 1, so it
        // is not counted as error-free.
        if (!o.Success && o.ErrorCount == 0 && o.Failure is null) o.ErrorCount = 1;
        return o;
    }
}

/// <summary>
/// Per-section counts read from the result's sections array; missing values become 0 or empty.
/// </summary>
public sealed class SectionOutcome
{
    public int Rows;
    public int Created;
    public int Updated;
    public int Skipped;
    public string? Summary { get; set; }
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>
/// Result of one check or import; PackageHash ties it to the plan it ran on, and At records local
/// creation time.
/// </summary>
public sealed class ServerOutcome
{
    public decimal? TotalDebit;
    public decimal? TotalCredit;
    public int ErrorCount;
    public int WarningCount;
    public bool Success { get; set; }
    public bool Committed { get; set; }
    public string? Summary { get; set; }
    public string? Failure { get; set; }
    public List<SectionOutcome> Sections { get; } = [];
    public List<Issue> Issues { get; } = [];
    public string PackageHash { get; set; } = "";
    public DateTime At { get; } = DateTime.Now;
}
