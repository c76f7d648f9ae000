namespace Fensavik;

/// <summary>The application identity and release recorded for a managed installation directory.</summary>
public sealed record InstalledApplicationState(string ApplicationId, string ReleaseVersion);

/// <summary>The persisted phase of one installation transaction, read by recovery.</summary>
public sealed record InstallJournal
{
  public required string TransactionId { get; init; }
  /// <summary>
  /// One of "prepared", "switching", "committed" or "rolling-back"; recovery refuses any other
  /// value.
  /// </summary>
  public required string Phase { get; init; }
  /// <summary>
  /// Null when the directory was not yet under update management; rollback then deletes the state
  /// file.
  /// </summary>
  public InstalledApplicationState? PreviousState { get; init; }
  public required InstalledApplicationState NewState { get; init; }
}

/// <summary>One verified package to install over the managed installation directory.</summary>
public sealed record InstallRequest
{
  public required string ApplicationId { get; init; }
  public required string CurrentVersion { get; init; }
  public required string PackagePath { get; init; }
  /// <summary>The expected SHA-256 of the whole container file, in hexadecimal.</summary>
  public required string PackageSha256 { get; init; }
  public required string PublicKeyPem { get; init; }
  public string? ExpectedTarget { get; init; }
  public PackageLimits Limits { get; init; } = new();
  /// <summary>
  /// Also allows reinstalling the same version and skips the check that the reported version is not
  /// newer than the recorded one.
  /// </summary>
  public bool AllowDowngrade { get; init; }
}

/// <summary>
/// Success false with RolledBack true means the previous tree is back in place; CleanupError can be
/// set on a successful result.
/// </summary>
public sealed record InstallResult
{
  public bool Success { get; init; }
  public bool RolledBack { get; init; }
  public string? InstalledVersion { get; init; }
  public string? Error { get; init; }
  public string? CleanupError { get; init; }
}
