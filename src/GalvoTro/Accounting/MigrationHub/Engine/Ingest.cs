namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// A sheet/file exactly as it sits in the source system, before anything is interpreted.
/// Kept raw on purpose: the wizard shows it to the user so that a mapping decision is made
/// by a person looking at the real data, and so that nothing is silently lost in transit.
/// </summary>
public sealed class RawTable
{
    /// <summary>Display name — sheet name, or file name for a CSV.</summary>
    public string Name { get; set; } = "";

    /// <summary>Where it came from: "Daywise Outstandings.xlsx / OutStandings by Bill" or "exports/bills.csv".</summary>
    public string Origin { get; set; } = "";

    /// <summary>Header text, left to right.</summary>
    public string[] Headers { get; set; } = Array.Empty<string>();

    /// <summary>
    /// One array per data row, with cells in header order.
    /// </summary>
    public List<string[]> Rows { get; set; } = new();

    /// <summary>Row number of the first data row. Needed to turn a row index back into a spreadsheet row.</summary>
    public int FirstRowNo { get; set; } = 2;

    /// <summary>For every row in <see cref="Rows"/>, its source row number.</summary>
    public List<int> RowNos { get; } = new();

    /// <summary>
    /// If RowNos does not cover the index, the row number is computed from FirstRowNo. For example,
    /// FirstRowNo 2 and index 3 give row 5. The default of 2 assumes a single header row.
    /// </summary>
    public int RowNoOf(int index) => index < RowNos.Count ? RowNos[index] : FirstRowNo + index;

    /// <summary>Set by the reader when the file identifies its own table (the Mini Billing export does).
    /// Null for every Dell source: those go through the guesser, because a spreadsheet can be restructured.</summary>
    public string? KnownSection { get; set; }

    /// <summary>
    /// Tables with the same Origin and Name get the same Id. The Id is also the table part of the
    /// Overrides keys.
    /// </summary>
    public string Id => $"{Origin}|{Name}";
}

/// <summary>What every source format produces. Everything downstream — mapping, check, import — only sees this.</summary>
public sealed class SourceReadResult
{
    /// <summary>Name of the company or shop the data belongs to. May be null.</summary>
    public string? CompanyName { get; set; }

    /// <summary>
    /// Optional period of the data. MiniBillingReader never sets these.
    /// </summary>
    public DateOnly? FromDate { get; set; }
    public DateOnly? ToDate { get; set; }

    public List<RawTable> Tables { get; } = new();

    /// <summary>Reader-facing notes shown on the preview screen — e.g. "2 hidden sheets skipped".</summary>
    public List<string> Notes { get; } = new();
}
