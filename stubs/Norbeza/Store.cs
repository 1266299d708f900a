// Part of the Norbeza stand-in: users, companies and what each company holds, in memory.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvoTro.Accounting.MigrationHub.Engine;

namespace Norbeza;

public sealed class Store
{
    public string SigningKey { get; }
    public List<User> Users { get; } = [];
    public Dictionary<int, Company> Companies { get; } = [];

    public Store(string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        SigningKey = (string)data["signingKey"]!;
        var groups = data["groups"]!.AsArray().Select(g => (string)g!).ToList();
        foreach (var u in data["users"]!.AsArray())
        {
            var user = new User((string)u!["username"]!, (string)u["password"]!, (string)u["fullName"]!, (string)u["email"]!);
            foreach (var c in u["companies"]!.AsArray())
            {
                var id = (int)c!["id"]!;
                if (!Companies.TryGetValue(id, out var company))
                {
                    Companies[id] = company = new Company(id, (string)c["companyCode"]!, (string)c["companyName"]!,
                        (string)c["legalName"]!, (bool)c["isActive"]!, (string)c["setupStatus"]!);
                    foreach (var g in groups) company.Records["accounts"]["Group:" + g] = new() { ["RowType"] = "Group", ["Name"] = g };
                    foreach (var y in c["years"]!.AsArray()) company.EnsureYear((int)y!);
                }
                user.CompanyIds.Add(id);
            }
            Users.Add(user);
        }
    }
}

public sealed record User(string Username, string Password, string FullName, string Email)
{
    public List<int> CompanyIds { get; } = [];
}

public sealed class FinancialYear(int id, int startYear)
{
    public int Id { get; } = id;
    public int StartYear { get; } = startYear;
    public DateOnly Start => new(StartYear, 4, 1);
    public DateOnly End => new(StartYear + 1, 3, 31);
    public string Name => $"FY {StartYear}-{(StartYear + 1) % 100:00}";
}

public sealed class Company(int id, string code, string name, string legalName, bool isActive, string setupStatus)
{
    private static int _nextYearId = 1000;

    public int Id { get; } = id;
    public string Code { get; } = code;
    public string Name { get; } = name;
    public string LegalName { get; } = legalName;
    public bool IsActive { get; } = isActive;
    public string SetupStatus { get; } = setupStatus;
    public Dictionary<int, FinancialYear> Years { get; } = [];

    /// <summary>What the imports saved, per section, by record key ("Ledger:Cash", "Sales|INV-1", …).</summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Records { get; } =
        DellSchema.All.ToDictionary(s => s.Key, _ => new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase));

    /// <summary>One import at a time per company; the others wait in the queue.</summary>
    public SemaphoreSlim ImportGate { get; } = new(1, 1);
    public int Waiting;

    /// <summary>The Business Insights uploads, the choices kept for the next upload of each format, and the committed books imports.</summary>
    public List<Batch> BiBatches { get; } = [];
    public Dictionary<string, BiChoices> BiChoices { get; } = [];
    public List<JsonObject> BooksImports { get; } = [];

    public object Lock { get; } = new();

    public FinancialYear EnsureYear(int startYear)
    {
        lock (Lock)
        {
            if (!Years.TryGetValue(startYear, out var y)) Years[startYear] = y = new FinancialYear(Interlocked.Increment(ref _nextYearId), startYear);
            return y;
        }
    }

    /// <summary>Ledger names and codes: account ledgers and parties.</summary>
    public IEnumerable<Dictionary<string, string>> Ledgers
    {
        get
        {
            lock (Lock)
                return Records["accounts"].Values.Where(r => r.GetValueOrDefault("RowType") == "Ledger")
                    .Concat(Records["parties"].Values).ToList();
        }
    }

    public IEnumerable<Dictionary<string, string>> Groups
    {
        get { lock (Lock) return Records["accounts"].Values.Where(r => r.GetValueOrDefault("RowType") == "Group").ToList(); }
    }

    public IEnumerable<Dictionary<string, string>> Parties
    {
        get { lock (Lock) return Records["parties"].Values.ToList(); }
    }

    public IEnumerable<Dictionary<string, string>> Items
    {
        get { lock (Lock) return Records["items"].Values.ToList(); }
    }

    public static JsonObject YearJson(FinancialYear? y, int startYear)
    {
        var fy = y ?? new FinancialYear(0, startYear);
        var today = DateOnly.FromDateTime(DateTime.Today);
        return new JsonObject
        {
            ["startYear"] = startYear, ["yearName"] = fy.Name,
            ["startDate"] = fy.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["endDate"] = fy.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["exists"] = y is not null, ["id"] = y?.Id, ["isCurrent"] = today >= fy.Start && today <= fy.End,
            ["isClosed"] = false, ["isLocked"] = false, ["periodCount"] = y is null ? 0 : 12, ["needsPeriods"] = false,
        };
    }

    public static JsonNode ToJson(object value) => JsonSerializer.SerializeToNode(value, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}
