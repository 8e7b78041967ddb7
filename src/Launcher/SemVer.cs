/*
 * Compares launcher version strings shaped major.minor.patch, ignoring surrounding whitespace and
 * leading v or V characters. TryCompare parses both sides through TryParse and compares fields in
 * order; IsValid is a stricter, separate shape check.
 */
namespace BrileTec.Launcher;

/// <summary>
/// Minimal major.minor.patch comparison for launcher self-update gating.
/// </summary>
internal static class SemVer
{
    public static bool IsValid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // TrimStart removes every leading v or V, so "vv1.2.3" passes.
        var trimmed = value.Trim().TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }
        foreach (var part in parts)
        {
            if (part.Length == 0)
            {
                return false;
            }
            foreach (var c in part)
            {
                if (!char.IsAsciiDigit(c))
                {
                    return false;
                }
            }
        }
        return true;
    }

    public static bool TryCompare(string? left, string? right, out int comparison)
    {
        // When either side fails to parse, comparison stays 0, so callers must check the return
        // value first.
        comparison = 0;
        if (!TryParse(left, out var lMajor, out var lMinor, out var lPatch)
            || !TryParse(right, out var rMajor, out var rMinor, out var rPatch))
        {
            return false;
        }
        if (lMajor != rMajor)
        {
            // Fields compare numerically: "v1.10.0" against "1.9.5" has equal majors, then minor
            // 10 > 9 gives 1.
            comparison = lMajor < rMajor ? -1 : 1;
            return true;
        }
        if (lMinor != rMinor)
        {
            comparison = lMinor < rMinor ? -1 : 1;
            return true;
        }
        if (lPatch != rPatch)
        {
            comparison = lPatch < rPatch ? -1 : 1;
            return true;
        }
        return true;
    }

    private static bool TryParse(string? value, out int major, out int minor, out int patch)
    {
        major = minor = patch = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var trimmed = value.Trim().TrimStart('v', 'V');
        var parts = trimmed.Split('.');
        if (parts.Length < 3)
        {
            return false;
        }
        return int.TryParse(parts[0], out major)
            && int.TryParse(parts[1], out minor)
            && int.TryParse(parts[2], out patch);
    }
}
