/*
 * Loads an Econfig file through a Microsoft ConfigurationManager and turns its sections into check
 * settings, where each section starts from the settings it inherits. ReadSettings runs in two
 * passes: a key set to the literal null first restores the built-in default, then any value that
 * is present overrides it. Parse failures come out as a FormatException prefixed with the section
 * key. ConfigurationValues supplies the scalar readers, and ValidateSection rejects unknown keys.
 */
using System.Globalization;
using Econfig;
using Fensavik;
using Microsoft.Extensions.Configuration;

namespace ProjectOnline;

/// <summary>
/// Reads the application config with the required Econfig parser while retaining its
/// Microsoft Configuration parentage and nesting model.
/// </summary>
internal static partial class Configuration
{
    /// <summary>
    /// Keys accepted in every section, matched case-insensitively; they mirror the keys
    /// ReadSettings reads, so a key added there must be added here or ValidateSection rejects it.
    /// </summary>
    private static readonly HashSet<string> CheckKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "proxy", "showIcon", "interval", "timeout", "failureThreshold", "alertRepeat",
        "alertRepeatTimeout", "maintenance"
    };

    public static IReadOnlyList<TargetSettings> Load(string path)
    {
        // Made absolute so the directory handed to Parse is absolute too.
        path = Path.GetFullPath(path);
        using var manager = new ConfigurationManager();
        manager.Sources.Add(new EconfigConfigurationSource(path));
        return Parse(manager, Path.GetDirectoryName(path), null);
    }

    /// <summary>
    /// A section must be a block of child keys, not a scalar and not empty. Each key must be a
    /// common check key, a key the protocol predicate accepts, or url/icon on a target; for
    /// example, "port" passes only if isProtocolSetting("port") is true.
    /// </summary>
    private static void ValidateSection(IConfigurationSection section, bool isTarget, Func<string, bool> isProtocolSetting)
    {
        var properties = section.GetChildren().ToArray();
        if (section.Value is not null || properties.Length == 0)
            throw new FormatException($"{section.Key} must contain settings indented with TAB characters.");
        foreach (var property in properties)
        {
            if (CheckKeys.Contains(property.Key) || isProtocolSetting(property.Key))
                continue;
            if (isTarget && (property.Key.Equals("url", StringComparison.OrdinalIgnoreCase) ||
                property.Key.Equals("icon", StringComparison.OrdinalIgnoreCase)))
                continue;
            throw new FormatException($"{section.Key}: unknown setting '{property.Key}'.");
        }
    }

    private static CheckSettings ReadSettings(
        IConfigurationSection section, CheckSettings inherited, string configurationDirectory,
        ITargetProtocol? protocol = null)
    {
        // A fresh CheckSettings serves only as the target of null resets.
        var defaults = new CheckSettings();
        // First pass: "timeout null" under a parent with 30s swaps in defaults.Timeout. In the
        // second pass Text returns null for that key, so the reset value stays. Maintenance is not
        // reset here because ReadMaintenance treats null as an empty schedule.
        inherited = inherited with
        {
            Proxy = ConfigurationValues.Reset(section, "proxy", inherited.Proxy, defaults.Proxy),
            ShowIcon = ConfigurationValues.Reset(section, "showIcon", inherited.ShowIcon, defaults.ShowIcon),
            Interval = ConfigurationValues.Reset(section, "interval", inherited.Interval, defaults.Interval),
            Timeout = ConfigurationValues.Reset(section, "timeout", inherited.Timeout, defaults.Timeout),
            FailureThreshold = ConfigurationValues.Reset(section, "failureThreshold", inherited.FailureThreshold, defaults.FailureThreshold),
            AlertRepeat = ConfigurationValues.Reset(section, "alertRepeat", inherited.AlertRepeat, defaults.AlertRepeat),
            AlertRepeatTimeout = ConfigurationValues.Reset(section, "alertRepeatTimeout", inherited.AlertRepeatTimeout, defaults.AlertRepeatTimeout)
        };
        try
        {
            // AlertRepeat may be 0 while the other integers need at least 1; only
            // AlertRepeatTimeout may be a zero duration.
            var settings = inherited with
            {
                Proxy = ProxyConnection.Read(ConfigurationValues.Text(section, "proxy"), inherited.Proxy),
                ShowIcon = ConfigurationValues.ReadBoolean(section, "showIcon", inherited.ShowIcon),
                Interval = ConfigurationValues.Duration(section, "interval", inherited.Interval, false),
                Timeout = ConfigurationValues.Duration(section, "timeout", inherited.Timeout, false),
                FailureThreshold = ConfigurationValues.Integer(section, "failureThreshold", inherited.FailureThreshold),
                AlertRepeat = ConfigurationValues.Integer(section, "alertRepeat", inherited.AlertRepeat, 0),
                AlertRepeatTimeout = ConfigurationValues.Duration(section, "alertRepeatTimeout", inherited.AlertRepeatTimeout, true),
                Maintenance = ReadMaintenance(section, inherited.Maintenance)
            };
            // Protocol-specific settings are read last, on top of the merged common settings.
            return protocol is null ? settings : protocol.ReadSettings(section, settings, configurationDirectory);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            // The original exception stays as the inner exception; errors of these types from the
            // protocol reader are wrapped too.
            throw new FormatException($"{section.Key}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// An absent key inherits the fallback. "[]" or null with no children clears the schedule.
    /// Anything else must be an array of periods.
    /// </summary>
    private static MaintenanceSchedule ReadMaintenance(IConfiguration section, MaintenanceSchedule fallback)
    {
        var property = section.GetChildren().FirstOrDefault(property => property.Key.Equals("maintenance", StringComparison.OrdinalIgnoreCase));
        if (property is null)
            return fallback;
        var items = property.GetChildren().ToArray();
        if ((property.Value == "[]" || ConfigurationValues.IsNull(section, "maintenance")) && items.Length == 0)
            return MaintenanceSchedule.Empty;
        // Children must be keyed "0", "1", "2"… in order, each with a non-blank scalar value. A
        // gap such as "0","2", a nested child, or a scalar on maintenance itself is rejected.
        if (property.Value is not null || items.Where((item, index) => item.Key != index.ToString(CultureInfo.InvariantCulture) ||
            string.IsNullOrWhiteSpace(item.Value) || item.GetChildren().Any()).Any())
            throw new FormatException("maintenance must be an array of daily time periods (maintenance [ followed by indented periods).");
        return MaintenanceSchedule.Parse(items.Select(item => item.Value));
    }

    private static Uri ReadHttpUri(string text, string key)
    {
        // Requires http or https and a non-empty host.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host))
            throw new FormatException($"{key} must be an absolute HTTP/HTTPS URL.");
        return uri;
    }

    private static Uri ReadIconSource(string text, string configurationDirectory, string key)
    {
        // Rooted paths such as C:\a.png skip the URI branch and resolve as paths. Other absolute
        // URIs are kept if they are file URIs and must otherwise pass ReadHttpUri.
        if (!Path.IsPathRooted(text) && Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return uri.IsFile ? uri : ReadHttpUri(text, key);
        // Relative text resolves against the configuration directory.
        return new Uri(Path.GetFullPath(text, configurationDirectory));
    }
}

internal static class ConfigurationValues
{
    /// <summary>
    /// The unit is seconds, so a bare "30" is read as 30 seconds.
    /// </summary>
    private static readonly TimeSpanSmartParser TimeParser = new(TimeSpanSmartParser.TimeUnit.Seconds);

    public static bool IsNull(IConfiguration section, string key)
    {
        var property = section.GetChildren().FirstOrDefault(property => property.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        // The key matches case-insensitively, but the value must be exactly lowercase "null" with
        // no children.
        return property is not null && !property.GetChildren().Any() && property.Value == "null";
    }

    public static T Reset<T>(IConfiguration section, string key, T inherited, T defaultValue) =>
        IsNull(section, key) ? defaultValue : inherited;

    /// <returns>The scalar setting, or <c>null</c> when the key is absent.</returns>
    public static string? Text(IConfiguration section, string key)
    {
        // The first case-insensitive match wins.
        var property = section.GetChildren().FirstOrDefault(property => property.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (property is null)
            return null;
        // Null is treated as absent, so callers fall back to the value ReadSettings has already
        // reset.
        if (IsNull(section, key))
            return null;
        // A blank value or a nested block is an error, not a fallback.
        if (string.IsNullOrWhiteSpace(property.Value) || property.GetChildren().Any())
            throw new FormatException($"{key} must have a non-empty scalar value.");
        return property.Value;
    }

    public static TimeSpan Duration(IConfiguration section, string key, TimeSpan fallback, bool allowZero)
    {
        if (Text(section, key) is not { } text)
            return fallback;
        if (TimeParser.TryParse(text) is not { } value)
            throw new FormatException($"{key} is not a valid duration. Numbers without units are seconds.");
        // With allowZero false, "0" fails as not positive; negatives always fail.
        if (value < TimeSpan.Zero || (!allowZero && value == TimeSpan.Zero))
            throw new FormatException($"{key} must be {(allowZero ? "non-negative" : "positive")}.");
        return value;
    }

    public static int Integer(IConfiguration section, string key, int fallback, int minimum = 1)
    {
        if (Text(section, key) is not { } text)
            return fallback;
        // Example: alertRepeat 0 passes with minimum 0, but failureThreshold 0 fails the default
        // minimum of 1.
        if (!int.TryParse(text, out var value) || value < minimum)
            throw new FormatException($"{key} must be an integer of at least {minimum}.");
        return value;
    }

    public static bool ReadBoolean(IConfiguration section, string key, bool fallback)
    {
        if (Text(section, key) is not { } text)
            return fallback;
        // bool.TryParse accepts true or false in any letter case.
        if (!bool.TryParse(text, out var value))
            throw new FormatException($"{key} must be true or false.");
        return value;
    }
}
