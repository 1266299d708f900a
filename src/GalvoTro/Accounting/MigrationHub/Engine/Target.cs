namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>The financial year the package is posted into, as the target server knows it.</summary>
public sealed record FyInfo(int Id, string Name, DateOnly Start, DateOnly End);

/// <summary>What the target company already holds, so references to it can be checked before import.</summary>
public sealed class TargetMasters
{
    /// <summary>Ledger names and codes.</summary>
    public HashSet<string> Ledgers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Account group names and codes.</summary>
    public HashSet<string> Groups { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether both lists could be read; until then a reference can't be judged.</summary>
    public bool Loaded { get; set; }

    /// <summary>The package sections the server takes; null when unknown.</summary>
    public HashSet<string>? ServerSections { get; set; }
}
