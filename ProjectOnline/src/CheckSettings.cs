using System.Net.Http;
using System.Text.RegularExpressions;

namespace ProjectOnline;

/// <summary>
/// Contains general monitoring settings to apply to all targets.
/// </summary>
/// <param name="ConfigurationError">Description of error parsing settings if applicable.</param>
/// <param name="ShowIcon">Whether to display the system tray icon.</param>
/// <param name="Interval">Time between checks on each target.</param>
/// <param name="Timeout">Time to wait for a server response.</param>
/// <param name="FailureThreshold">Number of consecutive failures before a service is considered Down.</param>
/// <param name="AlertRepeat">Number of times to alert when a service is Down.</param>
/// <param name="AlertRepeatTimeout">Length of time after which to re-display the Down icon.</param>
/// <param name="FollowRedirects">Whether to follow web redirects to the final destination.</param>
/// <param name="IgnoreCert">Whether to proceed if HTTPS certificate errors occur.</param>
/// <param name="Method">HTTPS server method.</param>
/// <param name="Headers">HTTPS request headers.</param>
/// <param name="Proxy">HTTPS overriding system proxy address.</param>
/// <param name="SuccessStatus">Allowed response status code(s).</param>
/// <param name="SuccessRegex">Pattern that must be present to consider the response successful.</param>
/// <param name="FailureRegex">Pattern that indicates failure even when the status code was allowed.</param>
/// <param name="Maintenance">Schedule of periods when all checks are skipped.</param>
internal record CheckSettings
{
    /// <inheritdoc cref="CheckSettings"/>
    public CheckSettings()
    {
        Interval = TimeSpan.FromMinutes(1);
        Timeout = TimeSpan.FromSeconds(30);
        // With the one-minute Interval, three consecutive failures span about two minutes from the
        // first failed check to the third.
        FailureThreshold = 3;
        AlertRepeat = 2;
        AlertRepeatTimeout = TimeSpan.FromHours(1);
        FollowRedirects = true;
        // Header names are matched without regard to case, so names that differ only in case refer
        // to the same entry.
        Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Accepts any 2xx status by default.
        SuccessStatus = StatusCodes.Parse("200-299");
        Maintenance = MaintenanceSchedule.Empty;
    }

    /// <summary>
    /// Null when the settings parsed without error.
    /// </summary>
    public string? ConfigurationError { get; init; }

    /// <summary>
    /// Set by the property initializer rather than the constructor, so the icon is shown unless
    /// configuration turns it off.
    /// </summary>
    public bool ShowIcon { get; init; } = true;
    public TimeSpan Interval { get; init; }
    public TimeSpan Timeout { get; init; }

    public int FailureThreshold { get; init; }
    public int AlertRepeat { get; init; }
    public TimeSpan AlertRepeatTimeout { get; init; }

    public bool FollowRedirects { get; init; }
    public bool IgnoreCert { get; init; }

    /// <summary>
    /// HEAD responses carry no body, so SuccessRegex and FailureRegex only have body content to
    /// match when another method such as GET is set.
    /// </summary>
    public HttpMethod Method { get; init; } = HttpMethod.Head;
    public IReadOnlyDictionary<string, string> Headers { get; init; }

    public string? Proxy { get; init; }
    public StatusCodes SuccessStatus { get; init; }
    public Regex? SuccessRegex { get; init; }
    public Regex? FailureRegex { get; init; }
    public MaintenanceSchedule Maintenance { get; init; }
}

/// <param name="Id">Name of the configuration setting to monitor the service.</param>
/// <param name="Url">Network address of the service to monitor.</param>
/// <param name="IconSource">Image icon file or address to represent the service.</param>
/// <param name="Check">Service monitoring settings.</param>
internal sealed record TargetSettings(
    string Id,
    Uri Url,
    Uri IconSource,
    CheckSettings Check);
