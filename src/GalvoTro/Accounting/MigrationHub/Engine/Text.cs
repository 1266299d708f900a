using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvoTro.Accounting.MigrationHub.Engine;

/// <summary>
/// The text rules every reader, the mapper and the checks share: cleaning a cell, comparing headers,
/// reading amounts and dates the way Indian books write them, and the shapes of GSTIN, PAN, e-mail and PIN.
/// </summary>
public static class Text
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Trimmed, with runs of whitespace (non-breaking spaces and line breaks included) made one space; null gives "".</summary>
    public static string Clean(string? s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s.Replace('\u00A0', ' '), @"\s+", " ").Trim();

    /// <summary>Lower-case letters and digits only: "Party Name", "party_name" and "PARTY-NAME" all give "partyname".</summary>
    public static string Key(string? s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s ?? "")
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    /// <summary>The lower-case words of a header, camel case split: "PartyName" and "party name" give "party", "name".</summary>
    public static IEnumerable<string> Tokens(string? s) =>
        Regex.Matches(Regex.Replace(s ?? "", "(?<=[a-z])(?=[A-Z])", " "), @"[A-Za-z0-9]+")
             .Select(m => m.Value.ToLowerInvariant());

    /// <summary>1 − edit distance ÷ the longer length: 1 for equal strings, 0 for nothing in common.</summary>
    public static double Similarity(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 1;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return 1 - (double)prev[b.Length] / Math.Max(a.Length, b.Length);
    }

    /// <summary>An amount as the package carries it, read back by <see cref="TryAmount"/>: "1234.5", "-20".</summary>
    public static string Num(decimal v) => v.ToString("0.############", Inv);

    /// <summary>
    /// Reads "1,23,456.50", "₹ 1,200", "(500)", "-500", "1,200.00 Dr" or "Cr 300". The sign is kept
    /// (brackets are a minus); a Dr/Cr mark is given back in <paramref name="side"/> ("Dr", "Cr" or null)
    /// and does not change the sign.
    /// </summary>
    public static bool TryAmount(string? s, out decimal value, out string? side)
    {
        value = 0m; side = null;
        var t = Clean(s);
        if (t.Length == 0) return false;
        var mark = Regex.Match(t, @"^(?<m>dr|cr)\.?\s+|\s*(?<m>dr|cr)\.?$", RegexOptions.IgnoreCase);
        if (mark.Success)
        {
            side = mark.Groups["m"].Value.ToLowerInvariant() == "dr" ? "Dr" : "Cr";
            t = t.Remove(mark.Index, mark.Length).Trim();
        }
        t = Regex.Replace(t, @"^(₹|rs\.?|inr)\s*", "", RegexOptions.IgnoreCase).Replace(",", "").Replace(" ", "");
        var negative = false;
        if (t.StartsWith('(') && t.EndsWith(')')) { negative = true; t = t[1..^1]; }
        if (!Regex.IsMatch(t, @"^[+-]?(\d+\.?\d*|\.\d+)$")) return false;
        if (!decimal.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out value)) return false;
        if (negative) value = -value;
        return true;
    }

    static readonly string[] DateForms =
    {
        "yyyy-MM-dd", "yyyy-M-d", "yyyy/MM/dd", "yyyy/M/d",
        "d-MMM-yyyy", "d-MMM-yy", "d MMM yyyy", "d MMM yy", "d/MMM/yyyy", "d.MMM.yyyy", "MMM d, yyyy", "d MMMM yyyy", "d-MMMM-yyyy",
        "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d/M/yy", "d-M-yy", "d.M.yy",
    };

    /// <summary>
    /// Reads the dates books are written with: ISO (2026-04-15), 15-Apr-2026, 15 Apr 26, and day-first
    /// numbers (15/04/2026, 15-04-26, 15.04.2026). A time after the date is ignored.
    /// </summary>
    public static bool TryDate(string? s, out DateOnly date)
    {
        date = default;
        var t = Clean(s);
        if (t.Length == 0) return false;
        // "2026-04-15T00:00:00" and "15/04/2026 00:00:00" carry a time the date does not need.
        t = Regex.Replace(t, @"(T|\s)\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?(\s?[AP]M)?Z?$", "", RegexOptions.IgnoreCase).Trim();
        return DateOnly.TryParseExact(t, DateForms, Inv, DateTimeStyles.AllowWhiteSpaces, out date);
    }

    public static bool IsGstin(string? s) => Regex.IsMatch(Clean(s), @"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$", RegexOptions.IgnoreCase);

    public static bool IsPan(string? s) => Regex.IsMatch(Clean(s), @"^[A-Z]{5}\d{4}[A-Z]$", RegexOptions.IgnoreCase);

    public static bool IsEmail(string? s) => Regex.IsMatch(Clean(s), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static bool IsPin(string? s) => Regex.IsMatch(Clean(s), @"^\d{6}$");

    static bool IsPhone(string s) =>
        Regex.IsMatch(s, @"^\+?[\d\s\-()]+$") && s.Count(char.IsDigit) is >= 8 and <= 13;

    /// <summary>Whether a cell has the shape of the kind: content evidence for the mapper.</summary>
    public static bool Looks(ColKind kind, string? value)
    {
        var v = Clean(value);
        return kind switch
        {
            ColKind.Number => TryAmount(v, out _, out _),
            ColKind.Date => TryDate(v, out _),
            ColKind.Bool => Key(v) is "yes" or "no" or "y" or "n" or "true" or "false" or "1" or "0",
            ColKind.Gstin => IsGstin(v),
            ColKind.Pan => IsPan(v),
            ColKind.Phone => IsPhone(v),
            ColKind.Email => IsEmail(v),
            ColKind.Pin => IsPin(v),
            _ => v.Length > 0,
        };
    }
}
