/*
 * Holds one migration's state in memory and keeps derived results in step. Loading a source,
 * changing the target masters or changing settings all rerun the package build and local
 * validation, then raise Changed. A server check is kept only while its PackageHash equals the
 * current package's hash. CanImport requires a clean local report, a clean matching server check,
 * a chosen financial year and no earlier import.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalvoTro.Accounting.MigrationHub.Engine;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>
/// App-wide holder for the current job (source → mapping → plan → result).
/// Pages observe it, so switching back and forth between steps keeps the work.
/// </summary>
public sealed class MigrationSession
{
    public MigrationSession(MigrationSettings settings)
    {
        Settings = settings;
        // Settings feed the package hash, so a change revalidates and can drop a stale server
        // check.
        settings.Changed += Revalidate;
    }

    public MigrationSettings Settings { get; }

    public List<MigrationApi.FyChoice> FyChoices { get; set; } = [];   // financial years of the signed-in company
    public string SourceId { get; private set; } = "";
    public string SourceName { get; private set; } = "";
    public SourceReadResult? Read { get; private set; }
    public List<TableMapping> Mappings { get; private set; } = [];
    public Overrides Overrides { get; } = new();
    public List<FyInfo> FinancialYears { get; set; } = [];
    public FyInfo? Fy { get; set; }
    public TargetMasters Target { get; private set; } = new();
    public BuildResult? Build { get; private set; }
    public ValidationReport? Local { get; private set; }
    public ServerOutcome? Server { get; set; }
    public ServerOutcome? Imported { get; set; }
    public event Action? Changed;

    public bool HasSource => Read is not null && Mappings.Count > 0;
    public bool Mapped => Mappings.Any(m => m.Enabled);

    public void LoadSource(string id, string name, SourceReadResult read)
    {
        SourceId = id; SourceName = name; Read = read;
        // A new source discards overrides and every earlier result before the mappings are
        // rebuilt.
        Overrides.Clear(); Server = null; Imported = null; Build = null; Local = null;
        Mappings = read.Tables.Select(MappingEngine.Analyse).ToList();
        // A year already chosen is kept; otherwise the year whose Start to End range contains the
        // source's FromDate is picked, or none.
        Fy ??= read.FromDate is { } d ? FinancialYears.FirstOrDefault(y => d >= y.Start && d <= y.End) : null;
        Revalidate();
    }

    public void Reset()
    {
        SourceId = SourceName = ""; Read = null; Mappings = []; Overrides.Clear();
        Build = null; Local = null; Server = null; Imported = null;
        Notify();
    }

    public void SetTarget(TargetMasters masters) { Target = masters; Revalidate(); }

    public void Revalidate()
    {
        // With no source there is nothing to build, but observers are still notified.
        if (Read is null) { Notify(); return; }
        Build = PackageBuilder.Build(Mappings, Overrides);
        Local = Validator.Validate(Build, Fy, Target);
        if (Server is not null && Server.PackageHash != CurrentHash()) Server = null;   // plan changed → re-check
        Notify();
    }

    public void Notify() => Changed?.Invoke();

    public string CurrentHash()
    {
        if (Build is null) return "";
        // Always built with dry-run off, so a dry-run check and the real import hash the same and
        // a passed check can enable the import; a missing year hashes as id 0.
        var package = PackageBuilder.ToPackage(Build, Fy?.Id ?? 0, Fy?.Start, false, Settings.DuplicateMode, Settings.MissingItemPolicy);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(package))));
    }

    public bool CanImport =>
        Local is { Errors: 0 } && Server is { Success: true, ErrorCount: 0 } &&
        Server.PackageHash == CurrentHash() && Fy is not null && Imported is null;

    public IEnumerable<Issue> AllIssues => (Local?.Issues ?? []).Concat(Server?.Issues ?? []);
    public int ErrorCount => (Local?.Errors ?? 0) + (Server?.ErrorCount ?? 0);
}
