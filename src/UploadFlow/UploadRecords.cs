namespace UploadFlow;

/// <summary>
/// What one import came to.
/// </summary>
public sealed record JobResult(
    bool DryRun, bool Success, bool Committed,
    string Summary,
    decimal? TotalDebit, decimal? TotalCredit,
    List<JobSection> Sections,
    int ErrorCount, int WarningCount,
    List<JobMessage> Errors, List<JobMessage> Warnings,
    List<JobPreview> Preview);

/// <summary>
/// One import, as the server last described it.
/// </summary>
public sealed record Job(
    Guid Id, string Status, bool DryRun, string Stage,
    int RowsDone, int RowsTotal, int Percent, string? Error,
    JobResult? Result, int QueuePosition)
{
    /// <summary>Still being worked on — polling should continue.</summary>
    public bool Running => Status is "Queued" or "Running" or "Compensating";
}

/// <summary>
/// Either a value or the reason there is none. Ok looks only at Value, so callers test Ok before
/// reading either field.
/// </summary>
public sealed record Answer<T>(T? Value, string? Error) where T : class
{
    public bool Ok => Value is not null;
}
