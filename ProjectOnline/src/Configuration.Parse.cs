using Microsoft.Extensions.Configuration;

namespace ProjectOnline;

internal static partial class Configuration
{
    /// <summary>Stands in for the address of a target whose url cannot be read.</summary>
    private static readonly Uri MissingUrl = new("about:blank");

    /// <returns>
    /// Every target in the file; a target whose own settings are wrong carries the message as its
    /// <see cref="CheckSettings.ConfigurationError"/> while the others still load.
    /// </returns>
    /// <exception cref="FormatException">The <c>defaults</c> section is wrong.</exception>
    internal static IReadOnlyList<TargetSettings> Parse(IConfiguration configuration, string? directory, TargetProbeFactory? factory)
    {
        factory ??= TargetProbeFactory.Default;
        var folder = directory ?? "";
        var sections = configuration.GetChildren().ToList();
        var defaults = sections.Find(section => section.Key.Equals("defaults", StringComparison.OrdinalIgnoreCase));
        var inherited = new CheckSettings();
        if (defaults is not null)
        {
            ValidateSection(defaults, false, factory.IsKnownSetting);
            inherited = ReadSettings(defaults, inherited, folder);
        }
        var targets = new List<TargetSettings>();
        foreach (var target in sections)
        {
            if (target == defaults || target.Key.Equals("autoupdates", StringComparison.OrdinalIgnoreCase))
                continue;
            Uri? url = null;
            try
            {
                url = new Uri(ConfigurationValues.Text(target, "url") ?? throw new FormatException($"{target.Key}: url is required."), UriKind.Absolute);
                var protocol = factory.GetProtocol(url);
                protocol.ValidateUrl(url);
                ValidateSection(target, true, protocol.SettingKeys.Contains);
                // The defaults are read again with the target's protocol so that its own keys in defaults apply too.
                var check = ReadSettings(target, defaults is null ? inherited : ReadSettings(defaults, new CheckSettings(), folder, protocol), folder, protocol);
                ProxyConnection.Validate(check.Proxy, url.Scheme);
                var icon = ConfigurationValues.Text(target, "icon") is { } text ? ReadIconSource(text, folder, "icon") : null;
                targets.Add(new(target.Key, url, icon!, check));
            }
            catch (Exception error) when (error is FormatException or ArgumentException or NotSupportedException)
            {
                targets.Add(new(target.Key, url ?? MissingUrl, null!, inherited with { ConfigurationError = error.Message }));
            }
        }
        return targets;
    }
}
