namespace ProjectOnline;

/// <summary>
/// Set of HTTP status codes and ranges, such as <c>200-299,301</c>.
/// </summary>
internal sealed class StatusCodes
{
    private readonly (int From, int To)[] Ranges;

    private StatusCodes((int From, int To)[] ranges) => Ranges = ranges;

    public static StatusCodes Parse(string text)
    {
        var ranges = text.Split(',').Select(item =>
        {
            var bounds = item.Split('-');
            // For a single code, bounds[^1] is bounds[0], so "301" becomes (301, 301). Empty items
            // and negatives such as "-5" fail to parse and throw.
            if (bounds.Length > 2 || !int.TryParse(bounds[0], out var from) || !int.TryParse(bounds[^1], out var to) ||
                from < 100 || to > 599 || from > to)
                throw new FormatException($"'{item}' is not a status code from 100 to 599 or a range such as 200-299.");
            return (from, to);
        }).ToArray();
        return new(ranges);
    }

    /// <summary>
    /// Ranges may overlap; a code matches if any range holds it.
    /// </summary>
    public bool Contains(int status) => Ranges.Any(range => status >= range.From && status <= range.To);

    public override string ToString() => string.Join(",", Ranges.Select(range => range.From == range.To ? $"{range.From}" : $"{range.From}-{range.To}"));
}
