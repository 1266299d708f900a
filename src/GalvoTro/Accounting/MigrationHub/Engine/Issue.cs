namespace GalvoTro.Accounting.MigrationHub.Engine;

public sealed class Issue
{
    public Severity Severity { get; init; }
    public string Source { get; init; } = "Check";
    public string Section { get; init; } = "";
    public int? RowId { get; init; }
    public string? Field { get; init; }
    /// <summary>
    /// Settable after creation so the location can be filled in later, for example from
    /// PackageRow.Where.
    /// </summary>
    public string? Where { get; set; }                        // "Sheet · row 12"
    public string Message { get; init; } = "";
    public string? Hint { get; init; }
    public string? Value { get; set; }
}

/// <summary>How bad an issue is; lists order by the value, errors first.</summary>
public enum Severity { Error, Warning, Info }
