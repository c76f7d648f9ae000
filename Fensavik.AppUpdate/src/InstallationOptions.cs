namespace Fensavik;

/// <summary>Configures installing a prepared update through the install script and ending the running process.</summary>
public sealed record InstallationOptions
{
  public required string InstallDirectory { get; init; }
  /// <summary>
  /// Null starts nothing after installation.
  /// </summary>
  public RestartOptions? Restart { get; init; }
  /// <summary>Runs after the script has accepted the installation, just before the process ends.</summary>
  public Func<CancellationToken, Task>? BeforeExit { get; init; }
  /// <summary>
  /// Applies separately to the ready and the ack waits, so with the default one minute the script
  /// may take up to two minutes in all.
  /// </summary>
  public TimeSpan ScriptStartupTimeout { get; init; } = TimeSpan.FromMinutes(1);
  public TimeSpan ParentExitTimeout { get; init; } = TimeSpan.FromMinutes(2);
}

/// <summary>The program the supervisor script starts after a successful installation.</summary>
public sealed record RestartOptions
{
  public required string ExecutablePath { get; init; }
  public required string WorkingDirectory { get; init; }
  public IReadOnlyList<string> Arguments { get; init; } = [];
}
