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
