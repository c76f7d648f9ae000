using System.Globalization;

namespace ProjectOnline;

/// <summary>
/// Daily periods, such as <c>02:00-03:30</c>, during which checks are skipped. A period whose end is not after its
/// start crosses midnight.
/// </summary>
internal sealed class MaintenanceSchedule
{
    private readonly (TimeSpan Start, TimeSpan Length)[] Periods;

    private MaintenanceSchedule((TimeSpan Start, TimeSpan Length)[] periods) => Periods = periods;

    public static MaintenanceSchedule Empty { get; } = new([]);

    public static MaintenanceSchedule Parse(IEnumerable<string?> items) => new(items.Select(item =>
    {
        var bounds = item?.Split('-') ?? [];
        if (bounds.Length != 2 || !TryParseTime(bounds[0], out var start) || !TryParseTime(bounds[1], out var end))
            throw new FormatException($"maintenance period '{item}' must be HH:mm-HH:mm.");
        return (start, end > start ? end - start : end - start + TimeSpan.FromDays(1));
    }).ToArray());

    public bool IsActive(DateTime time) => Intersects(time, time);

    /// <returns>Whether a period is active at any moment from <paramref name="from"/> to <paramref name="to"/>.</returns>
    public bool Intersects(DateTime from, DateTime to)
    {
        if (to < from)
            return false;
        for (var day = from.Date.AddDays(-1); day <= to.Date; day = day.AddDays(1))
            if (Periods.Any(period => day + period.Start <= to && day + period.Start + period.Length > from))
                return true;
        return false;
    }

    private static bool TryParseTime(string text, out TimeSpan time)
    {
        var parsed = TimeOnly.TryParseExact(text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value);
        time = value.ToTimeSpan();
        return parsed;
    }
}
