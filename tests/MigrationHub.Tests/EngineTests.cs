/*
 * Exercises the engine on its own, with no server running. A CSV written to a temporary file is
 * read by SourceLoader, then mapped and built through a MigrationSession, which also runs the
 * local check. Tables held in memory go straight through MappingEngine.Analyse,
 * PackageBuilder.Build and Validator.Validate, and ToPackage turns the build into the JSON that
 * gets sent. Every test checks its results against the one shared, read-only Year.
 */
using GalvoTro.Accounting.MigrationHub.Engine;
using GalvoTro.Accounting.MigrationHub.Services;

namespace MigrationHub.Tests;

public class EngineTests
{
    /// <summary>
    /// Id 1, running from 1 Apr 2024 to 31 Mar 2025. Each test that checks or packages rows passes
    /// this value in.
    /// </summary>
    static readonly FyInfo Year = new(1, "2024-25", new DateOnly(2024, 4, 1), new DateOnly(2025, 3, 31));

    /// <summary>
    /// Each call makes a new temporary directory, so the file keeps the name it is given. That name
    /// is the one issue locations show, as in "customers.csv · row 3".
    /// </summary>
    static string Csv(string name, string text)
    {
        var dir = Directory.CreateTempSubdirectory("mh").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task A_csv_is_read_mapped_built_and_checked()
    {
        var path = Csv("customers.csv",
            "Party Name,GSTIN,Mobile,Opening Balance,Dr/Cr\n" +
            "Asha Stores,23ABCDE1234F1Z5,9876543210,\"1,200.50\",Dr\n" +
            "Bharat Mart,NOT-A-GSTIN,9876500000,300,Cr\n");

        var read = await SourceLoader.ReadFilesAsync([path]);
        var table = Assert.Single(read.Tables);
        Assert.Equal(["Party Name", "GSTIN", "Mobile", "Opening Balance", "Dr/Cr"], table.Headers);
        // The header is row 1, so the two data rows carry source row numbers 2 and 3. Issue
        // locations are built from these numbers.
        Assert.Equal([2, 3], table.RowNos);

        var session = new MigrationSession(new MigrationSettings()) { Fy = Year };
        session.LoadSource("csv", "Excel / CSV", read);

        var mapping = Assert.Single(session.Mappings);
        Assert.Equal("parties", mapping.Section);
        // The sheet has no Type column, yet the mapping supplies "Customer" for every row as a
        // fixed value.
        Assert.Equal("Customer", mapping.Constants["Type"]);

        var build = session.Build!;
        Assert.Equal(2, build.Rows.Count);
        var asha = build.Rows[0];
        // The quotes keep "1,200.50" as one field. The built value drops the thousands comma and
        // the trailing zero, giving 1200.5. Dr sends the amount to OpeningDebit and leaves
        // OpeningCredit empty.
        Assert.Equal("1200.5", asha.Get("OpeningDebit"));
        Assert.Equal("", asha.Get("OpeningCredit"));
        // With no code column, the code is made from the name: "Asha Stores" becomes "ASHASTORES".
        Assert.Equal("ASHASTORES", asha.Get("Code"));
        Assert.Equal("300", build.Rows[1].Get("OpeningCredit"));

        var report = session.Local!;
        var gstin = Assert.Single(report.Issues, i => i.Field == "Gstin");
        Assert.Equal(Severity.Warning, gstin.Severity);
        // The bad GSTIN is a warning, not an error, and its location names the file and Bharat
        // Mart's source row, 3.
        Assert.Equal("customers.csv · row 3", gstin.Where);
        var tally = Assert.Single(report.Issues, i => i.Severity == Severity.Error);
        // The openings do not balance: 1,200.50 Dr less 300 Cr leaves 900.50 more on the debit
        // side. This is the only error.
        Assert.Contains("900.50 too much on the debit side", tally.Message);
    }

    [Fact]
    public void The_package_carries_amounts_typed_in_separate_debit_and_credit_columns_as_numbers()
    {
        // Amounts come in as "Rs. 700" in a Debit column and "700.00 Cr" in a Credit column. Cash
        // 700 Dr against Capital 700 Cr balances, so the check finds no errors.
        var table = new RawTable { Name = "Ledgers", Origin = "ledgers.csv", Headers = ["Ledger Name", "Under", "Debit", "Credit"],
            Rows = [["Cash", "Cash-in-Hand", "Rs. 700", ""], ["Capital", "Capital Account", "", "700.00 Cr"]] };
        var build = PackageBuilder.Build([MappingEngine.Analyse(table)], new Overrides());
        Assert.Equal(0, Validator.Validate(build, Year).Errors);

        var package = System.Text.Json.JsonSerializer.SerializeToNode(PackageBuilder.ToPackage(build, 1, Year.Start, true, "Update", "AutoCreate"))!;

        var rows = package["sections"]!["accounts"]!.AsArray();
        // In the package, the prefix, the suffix and ".00" are gone, and both amounts go out as
        // plain 700.
        Assert.Equal(("700", "700"), ((string?)rows[0]!["OpeningDebit"], (string?)rows[1]!["OpeningCredit"]));
    }

    [Fact]
    public void The_check_takes_items_without_a_code_and_a_party_s_opening_bills_named_by_its_code_or_its_name()
    {
        // Each table names its section through KnownSection and gets "name.csv" as its origin.
        static TableMapping Mapped(string name, string section, string[] headers, params string[][] rows) =>
            MappingEngine.Analyse(new RawTable { Name = name, Origin = name + ".csv", KnownSection = section, Headers = headers, Rows = [.. rows] });
        // All four items have an empty Code. Bill B-1 names its party by the code MEHTA, and B-2
        // by the name "Mehta Store".
        var build = PackageBuilder.Build([
            Mapped("Items", "items", ["Code", "Name", "Qty", "Rate"], ["", "Pen", "", ""], ["", "Ink", "", ""], ["", "Pad", "2", "10"], ["", "Clip", "3", "5"]),
            Mapped("Parties", "parties", ["Type", "Code", "Name", "OpeningDebit"], ["Customer", "MEHTA", "Mehta Store", "300"]),
            Mapped("Bills", "bills", ["Type", "PartyCode", "BillNo", "BillDate", "Pending"],
                ["Sales", "MEHTA", "B-1", "01-03-2024", "100"], ["Sales", "Mehta Store", "B-2", "02-03-2024", "200"]),
        ], new Overrides());

        var report = Validator.Validate(build, Year);

        // The pattern "is \"Items\" or \"Bills\"" applies to Section only, so the test looks for
        // errors in either section.
        Assert.DoesNotContain(report.Issues, i => i.Severity == Severity.Error && i.Section is "Items" or "Bills");
        // Both bills count as opening bills: 100 + 200 = 300, which equals Mehta's opening debit
        // of 300.
        Assert.Equal((2, 300m), (report.Posting.OpeningBills, report.Posting.OpeningBillsTotal));
    }
}
