// A small stand-in for the Econfig library, written from its callers: reads durations such as 60, 1h30m, 1.5h or
// 01:30:00.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Econfig;

public sealed class TimeSpanSmartParser(TimeSpanSmartParser.TimeUnit defaultUnit)
{
    public enum TimeUnit { Milliseconds, Seconds, Minutes, Hours, Days }

    private static readonly long[] Ticks =
        [TimeSpan.TicksPerMillisecond, TimeSpan.TicksPerSecond, TimeSpan.TicksPerMinute, TimeSpan.TicksPerHour, TimeSpan.TicksPerDay];

    /// <returns>The duration, or <c>null</c> when the text is not one.</returns>
    public TimeSpan? TryParse(string text)
    {
        if (TimeSpan.TryParseExact(text, @"h\:mm\:ss", CultureInfo.InvariantCulture, out var time))
            return time;
        double ticks = 0;
        if (double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            ticks = number * Ticks[(int)defaultUnit];
        else
        {
            var match = Regex.Match(text, @"^(?:(\d+(?:\.\d+)?)(ms|min|m|s|h|d))+$", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            for (var index = 0; index < match.Groups[1].Captures.Count; index++)
                ticks += double.Parse(match.Groups[1].Captures[index].Value, CultureInfo.InvariantCulture) *
                    Ticks[match.Groups[2].Captures[index].Value.ToLowerInvariant() switch { "ms" => 0, "s" => 1, "h" => 3, "d" => 4, _ => 2 }];
        }
        return ticks < TimeSpan.MaxValue.Ticks ? new TimeSpan((long)ticks) : null;
    }
}
