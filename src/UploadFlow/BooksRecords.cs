/*
 * Plain data shapes for an upload flow: per-sheet analysis and the plan that holds the sheets, a
 * mutable choice of sheet, section and mappings, and per-row messages, previews and per-section
 * totals for a job.
 */
namespace UploadFlow;

public sealed record BooksSheet(
    string Name, string Section, int Confidence, string Reason,
    int Rows, int TotalLinesSkipped, List<BooksColumn> Columns,
    Dictionary<string, string> Fixed, List<string> Missing,
    List<Dictionary<string, string>> Preview);

public sealed record BooksPlan(
    string FileName, List<BooksSheet> Sheets, System.Text.Json.Nodes.JsonObject Package,
    int Records, int MaxRecords);

/// <summary>
/// Unlike the records, its properties can be set after construction, and Sheet and both maps start
/// empty rather than null.
/// </summary>
public sealed class BooksChoice
{
    public string Sheet { get; set; } = "";
    public string? Section { get; set; }
    /// <summary>
    /// Keys here are ints, while Fixed uses string keys.
    /// </summary>
    public Dictionary<int, string> Columns { get; set; } = new();
    public Dictionary<string, string> Fixed { get; set; } = new();
}

public sealed record JobMessage(string Section, int Row, string Field, string Message);

public sealed record JobPreview(string Section, int Row, string Action, string Key, string Detail);

public sealed record JobSection(
    string Name, int Rows, int Created, int Updated, int Skipped, string Status, string Summary);
