/*
 * Snapshot of a staged run: row counts by outcome, finish state, failure text, elapsed seconds,
 * stage names and message feed.
 */
namespace UploadFlow;

public sealed record Progress(
    string Stage, int Done, int Total,
    int Ok, int Fixed, int Warnings, int Errors, int Skipped,
    bool Finished, string? Failure, int Seconds,
    List<string> Stages,
    List<FeedItem> Feed);

/// <summary>
/// RowNo is nullable, so an entry need not name a row.
/// </summary>
public sealed record FeedItem(
    long Sequence, string Status, int? RowNo, string Text);
