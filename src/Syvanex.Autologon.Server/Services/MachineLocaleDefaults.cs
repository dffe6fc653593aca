using System.Globalization;

namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// The server's own locale → the installer's date/time formatting + timezone
/// dropdown presets. Server locale is the practical proxy for "machine
/// locale": the server and the PCs it manages are almost always the same
/// locale, and this saves asking each admin a setup question install by
/// install. Patterns that don't map cleanly fall back to the ISO date.
/// </summary>
public static class MachineLocaleDefaults
{
    /// <summary>
    /// Detects the server's own timezone + culture. Both are overridable so
    /// tests can assert against deterministic values without changing the
    /// host machine.
    /// </summary>
    public static (string TimeZoneId, string Date, string Time) Detect(
        TimeZoneInfo? zone = null,
        CultureInfo? culture = null)
    {
        zone ??= TimeZoneInfo.Local;
        culture ??= CultureInfo.CurrentCulture;

        var fallback = GeneralSettingsSnapshot.Default;

        // Fall back to the default zone only when the host reports no zone id.
        var tz = string.IsNullOrWhiteSpace(zone.Id)
            ? fallback.TimeZoneId
            : zone.Id;

        return (tz, MapDate(culture.DateTimeFormat.ShortDatePattern), MapTime(culture.DateTimeFormat.ShortTimePattern));
    }

    /// <remarks>
    /// Static, no machine/time dependency — safe to unit-test directly.
    /// </remarks>
    public static string MapDate(string? shortDatePattern)
    {
        // Null or blank input gives the ISO date.
        if (string.IsNullOrWhiteSpace(shortDatePattern))
        {
            return FallbackDate;
        }

        var sb = new System.Text.StringBuilder();
        char? separator = null;
        var dayIsWide = false;
        var monthIsWide = false;
        // Reduces the pattern to field order plus first separator. For example, "dd/MM/yyyy" gives
        // "dMy" with '/', and "M/d/yyyy" gives "Mdy" with '/'.
        for (var i = 0; i < shortDatePattern.Length; i++)
        {
            var ch = shortDatePattern[i];

            // Ordering fields we actually parse (M/d/y).
            if (ch is 'M' or 'd' or 'y')
            {
                // Collapse repeated letters ("yyyy" -> "y") and remember the run length.
                var runLength = 1;
                while (i + runLength < shortDatePattern.Length && shortDatePattern[i + runLength] == ch)
                {
                    runLength++;
                }
                if (sb.Length == 0 || sb[^1] != ch)
                {
                    sb.Append(ch);
                }

                if (ch == 'd')
                {
                    // Width comes from the last run of each letter; two or more letters count as
                    // wide.
                    dayIsWide = runLength >= 2;
                }
                if (ch == 'M')
                {
                    monthIsWide = runLength >= 2;
                }

                if (ch == 'M' && runLength >= 3)
                {
                    return FallbackDate; // "MMM" or "MMMM": month name words
                }
                // Skips the rest of the run; the loop's own increment covers the final step.
                i += runLength - 1;
                continue;
            }

            // Separators we accept: the first of these that appears.
            if (ch is '-' or '.' or '/')
            {
                // Later separators are ignored, so "yyyy-MM/dd" maps as if every separator were
                // '-'.
                separator ??= ch;
                continue;
            }
            // Everything else is ignored, not an error.
        }
        var pattern = sb.ToString();

        // A pattern with no accepted separator, such as "yyyyMMdd", has no mapping.
        if (separator is null)
        {
            return FallbackDate;
        }
        // The year always widens to four digits ("dd/MM/yy" gives "dd/MM/yyyy"). Only the slash
        // forms keep narrow day and month: "d/M/yyyy" stays, but "d.M.yyyy" becomes "dd.MM.yyyy".
        return pattern switch
        {
            "yMd" when separator == '-' => "yyyy-MM-dd",
            "yMd" when separator == '/' => "yyyy/MM/dd",
            "yMd" when separator == '.' => "yyyy.MM.dd",
            "dMy" when separator == '/' => dayIsWide && monthIsWide ? "dd/MM/yyyy" : "d/M/yyyy",
            "dMy" when separator == '-' => "dd-MM-yyyy",
            "dMy" when separator == '.' => "dd.MM.yyyy",
            "Mdy" when separator == '/' => dayIsWide && monthIsWide ? "MM/dd/yyyy" : "M/d/yyyy",
            _ => FallbackDate
        };
    }

    private const string FallbackDate = "yyyy-MM-dd";

    /// <remarks>
    /// Clock detection is a yes/no question, not date-style: 12-hour = the
    /// pattern contains an 'h' token at all.
    /// </remarks>
    public static string MapTime(string? shortTimePattern)
        => shortTimePattern?.Contains('h') == true ? "h:mm tt" : "HH:mm";
}
