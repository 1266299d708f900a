namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// Which target table one raw table feeds, and how its columns line up with the target's columns.
/// </summary>
public sealed class TableMapping
{
    public required RawTable Table { get; init; }

    /// <summary>Stable name of the target section, e.g. <c>"Bill"</c>. A mapping with no section contributes nothing to the package.</summary>
    public string? Section { get; set; }

    /// <summary>Source column index → target column name.</summary>
    public Dictionary<int, string> Columns { get; set; } = new();

    /// <summary>Target column name → forced value with no source column.</summary>
    public Dictionary<string, string> Constants { get; set; } = new();

    /// <summary>Per-source-column certainty, 0–1, keyed like Columns.</summary>
    public Dictionary<int, double> Confidence { get; set; } = new();

    /// <summary>
    /// Certainty of the chosen section, on the same 0–1 scale as Confidence.
    /// </summary>
    public double SectionConfidence { get; set; }
    public string Reason { get; set; } = "";

    /// <summary>Set once the user has touched this mapping.</summary>
    public bool Edited { get; set; }

    /// <summary>
    /// Derived only from Section, so clearing the section is what disables a mapping.
    /// </summary>
    public bool Enabled => Section is not null;
}
