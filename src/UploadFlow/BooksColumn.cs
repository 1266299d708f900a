/*
 * Immutable record for one column: its index, header, an optional field and suggestion, a
 * confidence score, a reason and sample strings.
 */
namespace UploadFlow;

public sealed record BooksColumn(
    int Index,
    string Header,
    string? Field,
    int Confidence,
    string Reason,
    string? Suggested,
    List<string> Samples
);
