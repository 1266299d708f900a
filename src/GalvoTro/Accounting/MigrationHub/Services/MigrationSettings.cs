using Microsoft.Maui.Storage;

namespace GalvoTro.Accounting.MigrationHub.Services;

/// <summary>Import-time choices, remembered between runs and applied to every package.</summary>
public sealed class MigrationSettings
{
    private const string DupKey = "mh.duplicateMode", ItemKey = "mh.missingItemPolicy";

    public event Action? Changed;

    // Duplicate reference in the same voucher type: Skip (safe for a rerun) or Update (fix an existing import).
    public string DuplicateMode
    {
        // Any stored value other than "Skip" reads as "Update"; the setter normalises the same
        // way.
        get => Preferences.Default.Get(DupKey, "Update") == "Skip" ? "Skip" : "Update";
        // Changed fires on every set, even when the value is unchanged.
        set { Preferences.Default.Set(DupKey, value == "Skip" ? "Skip" : "Update"); Changed?.Invoke(); }
    }

    // Missing product in a voucher item line: auto-create it (default) or reject.
    public string MissingItemPolicy
    {
        // Anything but "Reject" reads as "AutoCreate".
        get => Preferences.Default.Get(ItemKey, "AutoCreate") == "Reject" ? "Reject" : "AutoCreate";
        set { Preferences.Default.Set(ItemKey, value == "Reject" ? "Reject" : "AutoCreate"); Changed?.Invoke(); }
    }
}
