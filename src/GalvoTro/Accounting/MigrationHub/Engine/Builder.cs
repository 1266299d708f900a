/*
 * Holds what a build produces: package rows tagged with a section and their source table and row,
 * build notes, and a store of hand-set field values keyed by table id, row and field name.
 */
namespace GalvoTro.Accounting.MigrationHub.Engine;

public sealed class PackageRow
{
    public int Id { get; init; }
    public string Section { get; init; } = "";
    public string TableId { get; init; } = "";
    public string TableName { get; init; } = "";
    public int SourceRow { get; init; }
    /// <summary>
    /// Column names are matched ignoring case, so Get("qty") and Get("Qty") read the same entry;
    /// Get returns an empty string, not null, for a missing column.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Get(string k) => Values.TryGetValue(k, out var v) ? v : "";
    public string Where => $"{TableName} · row {SourceRow}";
}

public sealed class BuildResult
{
    public List<PackageRow> Rows { get; } = new();
    public List<Issue> Notes { get; } = new();

    /// <summary>
    /// Section names must match exactly, including case.
    /// </summary>
    public IEnumerable<PackageRow> Of(string section) => Rows.Where(r => r.Section == section);
}

/// <summary>
/// Hand-edits the user has made to the import, keyed by table, row and field.
/// </summary>
public sealed class Overrides
{
    private readonly Dictionary<string, string> _v = new(StringComparer.OrdinalIgnoreCase);

    public static string Key(string tableId, int row, string field) => $"{tableId}|{row}|{field}";

    public void Set(string tableId, int row, string field, string value) => _v[Key(tableId, row, field)] = value;

    public bool TryGet(string tableId, int row, string field, out string value) => _v.TryGetValue(Key(tableId, row, field), out value!);

    public void Clear() => _v.Clear();
    public int Count => _v.Count;
}
