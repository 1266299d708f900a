namespace UploadFlow;

/// <summary>
/// A Bi import batch as the list shows it. It carries no hashes or server paths.
/// </summary>
public sealed record BiBatch(
    long BatchId,
    string Format,
    string FileName,
    string Status,
    int RowsRead,
    int RowsLoaded,
    int RowsRejected,
    DateOnly? PeriodFrom,
    DateOnly? PeriodTo,
    string Message
);
