/*
 * Parses loose version strings into a comparable value and orders them by the numeric fields, then
 * a release above any pre-release with the same numbers, then pre-release tags by ordinal text.
 * ApkUpdater relies on it to treat a manifest entry or a downloaded package as an upgrade only
 * when it is strictly newer.
 */
using System.Globalization;

namespace Reliquary.Shared.Services;

/// <summary>Version of this client. Release builds come in MAJOR.MINOR.PATCH form, but up to
/// four dot-separated numbers are accepted (the fourth is ignored); a pre-release tag sorts
/// below its own release.</summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch, string Pre)
    : IComparable<AppVersion>
{
    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        string rest = text.Trim();
        if (rest.StartsWith('v') || rest.StartsWith('V'))
            rest = rest[1..];
        // Build metadata after '+' is cut before the pre-release split, so "v1.2.3-rc1+7" gives
        // 1.2.3 with pre "rc1", and the metadata never affects ordering.
        int plus = rest.IndexOf('+');
        if (plus >= 0)
            rest = rest[..plus];
        string pre = "";
        // Only the first '-' splits, so "1.2.3-rc-1" keeps pre "rc-1".
        int dash = rest.IndexOf('-');
        if (dash >= 0)
        {
            pre = rest[(dash + 1)..];
            rest = rest[..dash];
        }

        string[] parts = rest.Split('.');
        // A single number such as "5" is rejected; with two parts nums[2] stays zero, so "1.2"
        // compares equal to "1.2.0".
        if (parts.Length < 2 || parts.Length > 4)
            return false;
        int[] nums = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "1.-2" or "1. 2" fail the
            // whole parse.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                return false;
            if (i < 3)
                nums[i] = n;
        }

        version = new AppVersion(nums[0], nums[1], nums[2], pre);
        return true;
    }

    public int CompareTo(AppVersion o)
    {
        int c = Major.CompareTo(o.Major);
        if (c != 0)
            return c;
        c = Minor.CompareTo(o.Minor);
        if (c != 0)
            return c;
        c = Patch.CompareTo(o.Patch);
        if (c != 0)
            return c;
        if (Pre.Length == 0 && o.Pre.Length == 0)
            return 0;
        if (Pre.Length == 0)
            return 1;
        if (o.Pre.Length == 0)
            return -1;
        // Tags compare character by character, so "rc10" sorts below "rc2".
        return string.CompareOrdinal(Pre, o.Pre);
    }

    public override string ToString() => Pre.Length == 0
        ? $"{Major}.{Minor}.{Patch}"
        : $"{Major}.{Minor}.{Patch}-{Pre}";
}
