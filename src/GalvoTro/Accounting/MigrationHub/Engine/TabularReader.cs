/*
 * Reads .xlsx, .xls and .csv files through ExcelDataReader into RawTable objects inside a
 * SourceReadResult, adding a note for each part it skips or cannot read. AddFile turns every cell
 * of each visible sheet into text with Cell and passes the grid to AddSheet. AddSheet first lets
 * BusyReports take the grid. Otherwise it picks the header row, pads the rows to one width with
 * LastUsed and Fit, and keeps each row's spreadsheet number.
 */
using System.Data;
using System.Text;
using ExcelDataReader;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// Reads Excel workbooks (.xlsx, .xls) and CSV files into raw tables, one per sheet. The header row
/// is found even under company titles; each sheet is first offered to the Busy report reader.
/// </summary>
public static class TabularReader
{
    public static readonly string[] Extensions = [".xlsx", ".xls", ".csv"];

    /// <summary>
    /// Runs once before any reader is created, because ExcelDataReader needs the code-page
    /// encodings on .NET to read .xls files and CSV text in legacy encodings.
    /// </summary>
    static TabularReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static bool CanRead(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static void AddFile(SourceReadResult res, string path)
    {
        var file = Path.GetFileName(path);
        var csv = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase);
        try
        {
            // FileShare.ReadWrite lets a file that is still open in another program be read.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = csv ? ExcelReaderFactory.CreateCsvReader(stream) : ExcelReaderFactory.CreateReader(stream);
            var hidden = 0;
            do
            {
                // In a do-while loop, continue jumps to the NextResult test, so a hidden sheet's
                // rows are never read.
                if (reader.VisibleState is "hidden" or "veryhidden") { hidden++; continue; }
                var grid = new List<string[]>();
                while (reader.Read())
                {
                    var row = new string[reader.FieldCount];
                    for (var i = 0; i < row.Length; i++) row[i] = Cell(reader.GetValue(i));
                    grid.Add(row);
                }
                var origin = csv ? file : $"{file} / {reader.Name}";
                AddSheet(res, csv ? file : reader.Name, origin, grid);
            } while (reader.NextResult());
            if (hidden > 0) res.Notes.Add($"{file}: {hidden} hidden sheet(s) skipped.");
        }
        catch (Exception ex) when (ex is IOException or ExcelDataReader.Exceptions.ExcelReaderException or InvalidDataException or NotSupportedException)
        {
            res.Notes.Add($"{file}: could not be read ({ex.Message}).");
        }
    }

    /// <summary>Dates as ISO, numbers in the invariant form Text.TryAmount reads, the rest cleaned.</summary>
    static string Cell(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-dd", Text.Inv),
        double n when Math.Abs(n) < 7.9e27 => Text.Num((decimal)n),
        double n => n.ToString(Text.Inv),
        bool b => b ? "Yes" : "No",
        _ => Text.Clean(Convert.ToString(v, Text.Inv)),
    };

    static void AddSheet(SourceReadResult res, string name, string origin, List<string[]> grid)
    {
        if (BusyReports.TryRead(origin, grid, res)) return;

        // The header is the row, among the first 30, with the most cells holding words rather than
        // numbers or dates; titles above it have fewer. The earliest such row wins a tie.
        int header = -1, best = 1;
        // best starts at 1, so a row needs two or more word cells to become the header. A title
        // row "Ledger List" scores 1 and is passed over; "Name, Group, Balance" scores 3 and wins.
        for (var i = 0; i < Math.Min(30, grid.Count); i++)
        {
            var words = grid[i].Count(c => c.Length > 0 && !Text.TryAmount(c, out _, out _) && !Text.TryDate(c, out _));
            if (words > best) { best = words; header = i; }
        }
        if (header < 0)
        {
            if (grid.Any(r => r.Any(c => c.Length > 0)))
                res.Notes.Add($"{origin}: no header row found, so the sheet was skipped.");
            return;
        }

        // Columns past the header's last one are kept, with empty headers. DefaultIfEmpty covers
        // the case where the header is the grid's last row.
        var width = Math.Max(LastUsed(grid[header]), grid.Skip(header + 1).Select(LastUsed).DefaultIfEmpty(0).Max());
        // FirstRowNo is the 1-based line after the header: header index 0 is row 1, so the data
        // starts on row 2.
        var table = new RawTable
        {
            Name = name, Origin = origin, FirstRowNo = header + 2,
            Headers = Fit(grid[header], width),
        };
        for (var i = header + 1; i < grid.Count; i++)
        {
            if (grid[i].All(c => c.Length == 0)) continue;
            table.Rows.Add(Fit(grid[i], width));
            // RowNos keeps the sheet's own line numbers, so after a blank row is dropped, the rows
            // below it still point to their true lines.
            table.RowNos.Add(i + 1);
        }
        if (table.Rows.Count == 0) { res.Notes.Add($"{origin}: a header but no data rows, so the sheet was skipped."); return; }
        if (header > 0) res.Notes.Add($"{origin}: header found on row {header + 1}; the {header} line(s) above it were skipped.");
        res.Tables.Add(table);
    }

    static int LastUsed(string[] row)
    {
        // Gives the count of columns up to the last non-empty cell: ["a", "", "b", ""] gives 3,
        // and a blank row gives 0.
        for (var i = row.Length - 1; i >= 0; i--) if (row[i].Length > 0) return i + 1;
        return 0;
    }

    static string[] Fit(string[] row, int width)
    {
        var r = new string[width];
        for (var i = 0; i < width; i++) r[i] = i < row.Length ? row[i] : "";
        return r;
    }
}
