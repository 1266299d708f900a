namespace UploadFlow;

/// <summary>
/// Lote de importación Bi mostrado en la lista. No expone hashes ni rutas de servidor.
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
