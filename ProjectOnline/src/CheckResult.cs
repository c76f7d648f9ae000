namespace ProjectOnline;

/// <summary>
/// Outcome of one check of a target.
/// </summary>
/// <param name="Success">Whether the target answered as configured.</param>
/// <param name="Detail">What the check saw, shown in the tray tooltip.</param>
internal sealed record CheckResult(bool Success, string Detail)
{
    /// <summary>Requested from the menu rather than by the schedule.</summary>
    public bool IsManual { get; init; }

    /// <summary>Monitor control version under which the check started.</summary>
    public long? ControlVersion { get; init; }

    /// <summary>Local time at which the check started.</summary>
    public DateTime? StartedAt { get; init; }

    /// <summary>The target cannot be checked, such as for a configuration error.</summary>
    public bool IsError { get; init; }

    /// <summary>No probe ran because monitoring is paused or in maintenance.</summary>
    public bool Skipped { get; init; }
}
