/*
 * Positional records that hold sheet detection, column mapping, issue, total and repeated-spelling
 * results as plain data, with no methods of their own.
 */
using System.Collections.Generic;

namespace UploadFlow;

public sealed record BiSheet(string Name, int Rows, string Format, string DefaultType, int Confidence, string Reason);

public sealed record BiDetection(List<BiSheet> Sheets);

public sealed record BiColumnMap(int Index, string Header, string Field, List<string> Samples, int Confidence,
    string Reason, string Suggested);

/// <summary>
/// Record equality compares List members by reference, so two issues with the same sample rows are
/// equal only when they share one list instance.
/// </summary>
public sealed record BiIssue(string Severity, string Message, int Rows, List<int> SampleRows);

public sealed record BiTotal(string Kind, int Rows, int Documents, decimal Amount, decimal Debit, decimal Credit);

/// <summary>The same value spelled more than one way across the sheet.</summary>
public sealed record BiSame(string Field, string Suggested, List<string> Spellings, int Rows);
