namespace ProjectOnline;

/// <summary>Pause switch of one monitor; every change gives a new version, so results of checks started before it can be dropped.</summary>
internal sealed class MonitorControl
{
	private readonly Lock Gate = new();
	private long Version;
	private bool Paused;

	/// <summary>
	/// Version only moves on a real change, so setting the same value again leaves in-flight
	/// results valid.
	/// </summary>
	public void SetPaused(bool paused) { lock (Gate) if (Paused != paused) { Paused = paused; Version++; } }
	public (long Version, bool Paused) Read() { lock (Gate) return (Version, Paused); }
}

/// <summary>Checks one target at once and then every interval, each check bounded by the timeout.</summary>
internal sealed class TargetMonitor(TargetSettings settings, TimeProvider clock) : IDisposable
{
	/// <summary>
	/// With a configuration error there is no probe. Every check then reports IsError, which ends
	/// RunAsync.
	/// </summary>
	private readonly ITargetProbe? Probe = settings.Check.ConfigurationError is null ? TargetProbeFactory.Default.Create(settings) : null;
	// A manual check may overlap a scheduled one; probes such as Ping allow one call at a time.
	private readonly SemaphoreSlim Running = new(1);
	public MonitorControl Control { get; } = new();

	public async Task RunAsync(Action<CheckResult> report, CancellationToken token)
	{
		while (true)
		{
			var started = clock.GetTimestamp();
			var result = await CheckAsync(false, token).ConfigureAwait(false);
			report(result);
			if (result.IsError) return;
			// The interval counts from the start of the check. With a 60 s interval, a 10 s check
			// waits 50 s, and a check longer than the interval is followed at once.
			var remaining = settings.Check.Interval - clock.GetElapsedTime(started);
			await Timing.DelayAsync(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, token).ConfigureAwait(false);
		}
	}

	/// <summary>Checks now, also while paused or in maintenance.</summary>
	public Task<CheckResult> ForceCheckAsync(CancellationToken token) => CheckAsync(true, token);

	private async Task<CheckResult> CheckAsync(bool manual, CancellationToken token)
	{
		// Control is read before the check, so a pause or resume during the check leaves the
		// result with an older version.
		var control = Control.Read();
		var startedAt = clock.GetLocalNow().DateTime;
		CheckResult result = Probe is null ? new(false, settings.Check.ConfigurationError!) { IsError = true }
			: !manual && (control.Paused || settings.Check.Maintenance.IsActive(startedAt)) ? new(false, control.Paused ? "Paused" : "Maintenance") { Skipped = true }
			: await ProbeAsync(Probe, token).ConfigureAwait(false);
		return result with { IsManual = manual, ControlVersion = control.Version, StartedAt = startedAt };
	}

	private async Task<CheckResult> ProbeAsync(ITargetProbe probe, CancellationToken token)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
		// Waiting for the semaphore counts toward the timeout.
		var timer = Timing.CancelAfterAsync(timeout, settings.Check.Timeout);
		try
		{
			await Running.WaitAsync(timeout.Token).ConfigureAwait(false);
			try { return await probe.CheckAsync(timeout.Token).ConfigureAwait(false); }
			finally { Running.Release(); }
		}
		catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException && !token.IsCancellationRequested)
		{
			// Cancellation by the caller's token propagates. A cancelled linked source alone means
			// the timeout fired.
			return new(false, timeout.IsCancellationRequested ? $"Timed out after {settings.Check.Timeout.TotalSeconds:0.###} s" : $"Check failed ({error.GetType().Name})");
		}
		finally
		{
			// The timer is stopped and awaited before the linked source is disposed.
			await timeout.CancelAsync().ConfigureAwait(false);
			await timer.ConfigureAwait(false);
		}
	}

	public void Dispose() => Probe?.Dispose();
}
