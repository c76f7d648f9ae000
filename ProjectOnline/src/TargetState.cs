/*
 * Tracks one target's health across checks. Apply folds each result into a failure count and
 * status, first calling UpdateMaintenance, which resets state when a maintenance window starts,
 * ends, or passed between observations. An error result or configuration error sets Error, which
 * UpdateMaintenance then keeps. TakeAlert rate-limits alerts while the status is Failure.
 */
namespace ProjectOnline;

// Run state of one target: the failure count (from the threshold on, the
// target counts as "Failure"), status, display text, and the maintenance and
// alert sequence.
internal sealed class TargetState(CheckSettings settings)
{
    private CheckSettings Settings = settings;
    private TimeSpan? LastAlert;
    private int Alerts;
    private DateTime? LastObserved;

    public TargetStatus? Status
    {
        get; private set;
    }
    public int Failures
    {
        get; private set;
    }
    public string Detail
    {
        get; private set;
    } = "Waiting for first check";

    public bool UpdateMaintenance(DateTime now, bool paused = false)
    {
        if (Settings.ConfigurationError != null || Status == TargetStatus.Error)
        {
            var changed = Status != TargetStatus.Error;
            Status = TargetStatus.Error;
            Detail = Settings.ConfigurationError ?? Detail;
            return changed;
        }

        var active = paused || Settings.Maintenance.IsActive(now);
        // True when a window overlapped the span since the last observation, so a window that fell
        // wholly between checks still resets the counters.
        var passed = LastObserved is { } observedAt && Settings.Maintenance.Intersects(observedAt, now);
        LastObserved = now;

        // Returns false when nothing changes: still in maintenance and already Off, or out of
        // maintenance with no window passed.
        if (active && Status == TargetStatus.Off) return false;
        if (!active && Status != TargetStatus.Off && !passed) return false;

        Failures = 0;
        Alerts = 0;
        Status = active ? TargetStatus.Off : null;
        Detail = active ? "Maintenance" : "Waiting for first check";
        return true;
    }

    public void Apply(CheckResult result, DateTime? observedAt = null, bool paused = false)
    {
        if (result.IsError)
        {
            Status = TargetStatus.Error;
            Detail = result.Detail;
            return;
        }

        var observed = observedAt ?? DateTime.Now;
        UpdateMaintenance(observed, paused);
        if (Status is TargetStatus.Off or TargetStatus.Error) return;

        // A skipped check, or one whose run overlapped a window, has its outcome discarded and the
        // target goes back to waiting.
        if (result.Skipped || result.StartedAt is { } startedAt &&
            Settings.Maintenance.Intersects(startedAt, observed))
        {
            Failures = 0;
            Alerts = 0;
            Status = null;
            Detail = "Waiting for first check";
            return;
        }

        Detail = result.Detail;
        if (result.Success)
        {
            Failures = 0;
            Status = TargetStatus.Ok;
            Alerts = 0;
            return;
        }

        // Failures stops at the threshold. With a threshold of 3, failures 1 and 2 give Warning,
        // and the third and later give Failure.
        if (Failures < Settings.FailureThreshold) Failures++;
        Status = Failures >= Settings.FailureThreshold ? TargetStatus.Failure : TargetStatus.Warning;
    }

    public bool TakeAlert(TimeSpan now)
    {
        // An AlertRepeat of zero or less means there is no cap on alerts.
        if (Status != TargetStatus.Failure || Settings.AlertRepeat > 0 && Alerts >= Settings.AlertRepeat)
            return false;
        // LastAlert is never reset, so this spacing holds across recoveries.
        if (LastAlert is { } last && now - last < Settings.AlertRepeatTimeout) return false;
        LastAlert = now;
        if (Settings.AlertRepeat > 0) Alerts++;
        return true;
    }
}
