/*
 * Lists the source systems a bookkeeper can migrate from, each tagged with a SourceKind that
 * decides how it is read. Each entry carries display text, a colour, a one-character glyph and
 * step-by-step export instructions. All holds the entries in declaration order, and Find looks one
 * up by its Id. Three Files entries reuse the shared Generic steps, while every other entry has
 * steps written for that system.
 */
namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>How a source system is read.</summary>
public enum SourceKind
{
    /// <summary>Any spreadsheet / CSV export (Excel, Busy, Marg, Zoho, QuickBooks, SAP B1...).</summary>
    Files,

    /// <summary>Tally - either a live connection or XML exports.</summary>
    Tally,

    /// <summary>A Mini Billing migration file (.dpmig), opened with a password, no column matching needed.</summary>
    MiniBilling,
}

/// <summary>A source ERP / billing system the bookkeeper can migrate from.</summary>
public sealed record SourceSystem(string Id, string Name, string Sub, string Color, string Glyph, SourceKind Kind, string[] HowTo);

/// <summary>The catalogue of supported source systems with export instructions for each.</summary>
public static class SourceCatalog
{
    /// <summary>
    /// Shared by the sap, vyapar and other entries as one array instance, not as copies. Arrays
    /// stay mutable behind a readonly field, so editing an element through any of those entries'
    /// HowTo changes the steps shown for all three.
    /// </summary>
    private static readonly string[] Generic =
    [
        "Open the report / master list in your software.",
        "Export it to Excel or CSV (look for Export, Download or Print → Excel).",
        "Export these where available: Chart of accounts / Ledgers, Customers, Vendors, Items, " +
        "Opening trial balance, Outstanding bills, Sales / Purchase register, Day book / vouchers.",
        "Select the exported files here - the app recognises what each one contains.",
    ];

    /// <summary>
    /// Eleven entries in total. Only minibilling uses SourceKind.MiniBilling, only tally uses
    /// SourceKind.Tally, and the rest are Files. Ids should stay unique, because Find returns only
    /// the first match and a later entry with the same Id could never be found. The readonly
    /// modifier only stops the field being reassigned; code can still replace elements of the
    /// array.
    /// </summary>
    public static readonly SourceSystem[] All =
    [
        new("minibilling", "GalvoTro Mini Billing", "Migration file (.dpmig)", "#1e9bdc", "D", SourceKind.MiniBilling,
        [
            "In Mini Billing open \"Move to Accounting\" and make the migration file. Remember its password.",
            "Select that file here and enter the password. No column matching is needed.",
            "Choose the financial year in the next step, then validate and import.",
        ]),
        new("tally", "Tally Prime / ERP 9", "Live connection or XML export", "#1f5fa6", "T", SourceKind.Tally,
        [
            "Easiest: keep Tally open with the company loaded, and use \"Connect to Tally\" - no export needed.",
            "Or export: Gateway of Tally → Export → Masters (XML), then Vouchers (XML) for the financial year.",
            "Select the exported XML file(s) here.",
        ]),
        new("busy", "Busy", "Excel / CSV exports", "#e8710a", "B", SourceKind.Files,
        [
            "In Busy: open Masters (Accounts, Items) and Reports (Trial Balance, Outstanding, " +
            "Sales / Purchase Register, Day Book).",
            "Use Print / Export → Excel for each one.",
            "Select the exported files here.",
        ]),
        new("marg", "Marg ERP", "Excel / CSV exports", "#d9262b", "M", SourceKind.Files,
        [
            "In Marg: use Reports / Masters → Export → Excel for Ledgers, Parties, Items, " +
            "Outstanding, Sales / Purchase register and Day book.",
            "If you have a backup folder, export from the reports rather than copying database files.",
            "Select the exported files here.",
        ]),
        new("zoho", "Zoho Books", "Export to Excel / CSV", "#e42527", "Z", SourceKind.Files,
        [
            "Settings → Data Backup / Export, or each module's ⋯ → Export (Chart of Accounts, Customers, " +
            "Vendors, Items, Invoices, Bills, Payments, Journals).",
            "Choose CSV or XLS. Select the files here.",
        ]),
        new("qb", "QuickBooks", "Export to Excel / CSV", "#2ca01c", "Q", SourceKind.Files,
        [
            "Reports → Export to Excel: Account List, Customer / Vendor Contact List, Item List, " +
            "Trial Balance, A/R & A/P Aging Detail, Transaction List.",
            "Select the exported files here.",
        ]),
        new("sap", "SAP Business One", "Excel / CSV exports", "#0a6ed1", "S", SourceKind.Files, Generic),
        new("odoo", "Odoo / ERPNext", "Excel / CSV exports", "#714b67", "O", SourceKind.Files,
        [
            "Open the list view (Chart of Accounts, Partners, Products, Invoices, Journal Items) → " +
            "select all → Action → Export.",
            "Include the names, codes, GSTIN, debit and credit columns. Select the files here.",
        ]),
        new("vyapar", "Vyapar / myBillBook", "Excel / CSV exports", "#1e88e5", "V", SourceKind.Files, Generic),
        new("excel", "Excel / CSV", "Any spreadsheet", "#217346", "X", SourceKind.Files,
        [
            "Any spreadsheet works - the app finds the header row, even under company titles, and " +
            "recognises the columns by their names and by what the values look like.",
            "One file can hold several sheets (for example Ledgers, Customers, Items). " +
            "Select the file(s) here.",
        ]),
        new("other", "Other system", "Anything that exports files", "#5b6b7f", "+", SourceKind.Files, Generic),
    ];

    /// <summary>
    /// Matches with string ==, which is an ordinal, case-sensitive comparison. For example, "tally"
    /// finds the Tally entry, but "Tally" or " tally" returns null. An unknown id also returns
    /// null, and so does a null id, since no entry has a null Id.
    /// </summary>
    public static SourceSystem? Find(string id) => All.FirstOrDefault(s => s.Id == id);
}
