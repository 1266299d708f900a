using GalvoTro.Accounting.MigrationHub.Engine;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// Reads migration sources: Tally XML exports and spreadsheet / CSV files.
/// </summary>
public static class SourceLoader
{
    /// <summary>Every file type the migration hub can read.</summary>
    public static readonly string[] Extensions = [.. TabularReader.Extensions, ".xml"];

    /// <summary>Reads a set of selected file paths (Tally XML and spreadsheets) off the UI thread.</summary>
    public static Task<SourceReadResult> ReadFilesAsync(IEnumerable<string> paths) => Task.Run(() =>
    {
        // Paths that no longer exist are dropped without a note. Duplicates differing only in
        // letter case collapse to the first spelling.
        var files = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var agg = new SourceReadResult();

        // Tally XML first - one multi-file import so partial exports stitch together.
        var tallyFiles = files.Where(TallyReader.LooksLikeTally).ToList();
        if (tallyFiles.Count > 0)
        {
            var tally = TallyReader.ReadFiles(tallyFiles);
            agg.Tables.AddRange(tally.Tables);
            agg.Notes.AddRange(tally.Notes);
            // agg is fresh here, so these take Tally's values, which may still be null.
            agg.CompanyName ??= tally.CompanyName;
            agg.FromDate ??= tally.FromDate;
            agg.ToDate ??= tally.ToDate;
        }

        // Uses the same case-insensitive comparer, so a Tally file is never read again as a
        // spreadsheet.
        foreach (var path in files.Except(tallyFiles, StringComparer.OrdinalIgnoreCase))
        {
            if (TabularReader.CanRead(path))
                TabularReader.AddFile(agg, path);
            else
                agg.Notes.Add($"{Path.GetFileName(path)}: not a supported file type (use Excel, CSV or a Tally XML export).");
        }

        // Only for an empty selection, or one where no reader produced any table or note.
        if (agg.Tables.Count == 0 && agg.Notes.Count == 0)
            agg.Notes.Add("No readable data found in the selected files.");

        return agg;
    });
}
