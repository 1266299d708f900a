/*
 * Describes the outcome of a check: issues with counts of errors and warnings, and a preview of
 * the vouchers to be posted, each made of debit and credit lines with summed totals and a balance
 * test.
 */
namespace GalvoTro.Accounting.MigrationHub.Engine;

public sealed class PostingLine
{
    public string Ledger { get; init; } = "";
    public decimal Dr { get; init; }
    public decimal Cr { get; init; }
    public string? Note { get; init; }
}

public sealed class PostingVoucher
{
    public int RowId { get; init; }
    public string Kind { get; init; } = "";
    public string No { get; init; } = "";
    public DateOnly? Date { get; init; }
    public string? Narration { get; init; }
    public List<PostingLine> Lines { get; } = new();

    public decimal Dr => Lines.Sum(l => l.Dr);
    public decimal Cr => Lines.Sum(l => l.Cr);
    /// <summary>
    /// Allows a difference of up to 0.005, so Dr 100.004 against Cr 100.000 still counts as
    /// balanced, absorbing rounding in the summed lines.
    /// </summary>
    public bool Balanced => Math.Abs(Dr - Cr) <= 0.005m;
}

public sealed class PostingPreview
{
    public PostingVoucher? Opening { get; set; }
    public List<PostingVoucher> Vouchers { get; } = new();
    public Dictionary<string, int> Counts { get; } = new();

    public int OpeningBills;
    public int SalesBills;
    public int PurchaseBills;
    public decimal OpeningBillsTotal;
    public decimal StockValue;
    public int ItemsWithStock;
}

public sealed class ValidationReport
{
    public List<Issue> Issues { get; } = new();
    public PostingPreview Posting { get; } = new();
    /// <summary>
    /// Taken from the local clock when the report is created.
    /// </summary>
    public DateTime At { get; init; } = DateTime.Now;

    public int Errors => Issues.Count(i => i.Severity == Severity.Error);
    public int Warnings => Issues.Count(i => i.Severity == Severity.Warning);
}
