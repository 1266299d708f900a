/*
 * Immutable records hold a reviewed upload batch: a summary with counts, column maps, issues and
 * totals, plus each row's raw and cleaned values and their issues.
 */
namespace UploadFlow;

public sealed record BiReview(
    long BatchId, string Format, string FileName, string Status,
    List<string> Sheets, string? Sheet, string? DefaultType,
    List<BiColumnMap> Columns, int Rows, int Ok, int Fixed,
    int Warnings, int Errors, int Skipped, DateOnly? PeriodFrom,
    DateOnly? PeriodTo, List<BiIssue> Issues, List<BiTotal> Totals,
    List<BiSame> SameNames, int NewItems, int NewParties, int NewLedgers,
    List<string> Missing, string DateOrder, string DateNote,
    Dictionary<string, string> FixedValues, int OutsideYear = 0,
    string? YearName = null)
{
    /// <summary>
    /// Fixed and warning rows stay counted; only errors and skips are removed, so 100 rows with 5
    /// errors and 3 skipped gives 92.
    /// </summary>
    public int Loadable => Rows - Errors - Skipped;
}

/// <summary>
/// Raw and Clean hold each row's values before and after cleaning.
/// </summary>
public sealed record BiRow(
    int RowNo, string Status,
    Dictionary<string, string> Raw,
    Dictionary<string, string> Clean,
    List<string> Issues);
