/*
 * Immutable records where each section holds a key, title and description plus a list of column
 * descriptions.
 */
namespace UploadFlow;

public sealed record BooksColumnInfo(
    string Name,
    string Label,
    bool Required,
    string Meaning,
    string Example
);

public sealed record BooksSection(
    string Key,
    string Title,
    string Description,
    List<BooksColumnInfo> Columns
);
