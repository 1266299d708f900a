using System;
using System.Collections.Generic;
using System.Linq;
using GalvoTro.Accounting.MigrationHub.Components.Layout;
using GalvoTro.Accounting.MigrationHub.Services;
using Microsoft.AspNetCore.Components;

namespace GalvoTro.Accounting.MigrationHub.Components.Pages
{
    [Microsoft.AspNetCore.Components.Layout(typeof(AppLayout))]
    public partial class Home
    {
        [Inject] NavigationManager Nav { get; set; }
        /// <summary>
        /// The buttons compare DuplicateMode and MissingItemPolicy to the strings "Update"/"Skip"
        /// and "AutoCreate"/"Reject". Any other value leaves neither button of the pair
        /// highlighted.
        /// </summary>
        [Inject] MigrationSettings Settings { get; set; }
        [Inject] MigrationSession Session { get; set; }
        /// <summary>
        /// FirstName calls Split on DisplayName directly, so it must not be null. An empty or
        /// all-space name yields "there".
        /// </summary>
        [Inject] AuthService Auth { get; set; }

        // The first word of the signed-in name, used in the welcome line. Falls back to "there"
        // when there is no name to take it from.
        string FirstName => Auth.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "there";

        // Where the primary call to action takes the user: to the first step not yet finished,
        // ending at Import once everything before it is ready.
        string Next => !Session.HasSource ? "/source"
            : !(Auth.HasCompany && Session.Fy is not null) ? "/target"
            : !Session.Mapped ? "/map"
            : !Session.CanImport ? "/validate"
            : "/import";

        /// <summary>
        /// The change runs first, then the re-render, so the segment buttons show the new choice
        /// right after the click.
        /// </summary>
        void Set(Action change) { change(); StateHasChanged(); }

        // The five steps with their live status. Later steps stay locked until the earlier
        // steps they depend on are done.
        IEnumerable<Item> Items => new[]
        {
            new Item("1", "Source system", Session.HasSource ? $"{Session.SourceName} - {Session.Mappings.Count} table(s) read." : "Tally, Busy, Marg, Zoho, QuickBooks, Excel or any system that exports files.", Icons.Database, "/source", Session.HasSource, false),
            new Item("2", "Target company & year", Auth.HasCompany ? Auth.CompanyName + (Session.Fy is null ? "" : " · " + Session.Fy.Name) : "Choose the Norbeza company and the financial year (a missing year is created for you).", Icons.Building, "/target", Auth.HasCompany && Session.Fy is not null, false),
            new Item("3", "Review & map", "We match your tables and columns to the Norbeza format. You confirm or correct them.", Icons.Layers, "/map", Session.Mapped && Session.HasSource, !Session.HasSource),
            new Item("4", "Preview & validate", "See how everything will post, fix every error, and let Norbeza do a dry run.", Icons.Search, "/validate", Session.CanImport, !(Session.Mapped && Auth.HasCompany && Session.Fy is not null)),
            new Item("5", "Import", "Unlocked only at 0 errors. Saved all together - or not at all.", Icons.Rocket, "/import", Session.Imported?.Success == true, !Session.CanImport && Session.Imported is null),
        };

        // What the app can read, with the status shown for each source.
        static readonly Src[] Sources =
        {
            new("Tally Prime / ERP 9", "Live connection or XML export: masters, vouchers, opening bills", "Ready", "tag-ok"),
            new("Busy", "Report exports (Account Ledger, Sales Register, Items, Groups) as CSV / Excel", "Ready", "tag-ok"),
            new("Excel / CSV from any system", "Header row found automatically; columns matched by name and by content", "Ready", "tag-ok"),
            new("Marg, Zoho, QuickBooks, SAP, Odoo ...", "Through their Excel / CSV exports; map by hand where a layout is new", "Ready", "tag-ok"),
            new("Direct database (SQL / ODBC)", "Read tables straight from the other system", "Planned", "tag-muted"),
        };

        // Things that are not in this version yet, shown as a roadmap rather than as features.
        // Entries marked as soon are shown as "Next", the rest as "Planned".
        static readonly Road[] Roadmap =
        {
            new("Saved mapping profiles", "Teach the app a layout once - the next client on the same software maps itself.", Icons.Layers, true),
            new("Several years in one go", "Migrate a company year by year, with each year's opening carried forward and reconciled.", Icons.Database, true),
            new("Reconciliation report", "Source totals against Norbeza totals per ledger, as a printable PDF / Excel.", Icons.FileText, true),
            new("Direct database reader", "SQL / ODBC connection for systems that do not export neatly.", Icons.Search, false),
            new("Bill-wise outstanding from Busy / Marg", "Use the outstanding reports so pending amounts are exact instead of worked out.", Icons.Check, false),
            new("Undo a finished import", "Roll a completed migration back from the report, if it was run on the wrong company.", Icons.Shield, false),
            new("Scheduled top-up", "After go-live, bring in new vouchers from the old system until you switch over.", Icons.Rocket, false),
            new("Automatic updates", "New software layouts and fixes delivered without reinstalling.", Icons.Arrow, false),
        };

        /// <summary>
        /// Locked disables the button and swaps the arrow for a lock icon. Done swaps the step icon
        /// for a check mark. For step 3 the two can never both be true, because Done needs a source
        /// and Locked means there is none.
        /// </summary>
        sealed record Item(string No, string Title, string Desc, string Icon, string Href, bool Done, bool Locked);

        /// <summary>
        /// Tag is a CSS class added after "tag" (e.g. "tag-ok"), and Status is the text shown. The
        /// two are paired by hand in Sources.
        /// </summary>
        sealed record Src(string Name, string Note, string Status, string Tag);

        /// <summary>
        /// Soon picks both the label and the class: true gives "Next" with tag-info, false gives
        /// "Planned" with tag-muted.
        /// </summary>
        sealed record Road(string Title, string Desc, string Icon, bool Soon);
    }
}
