using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fensavik;

/// <summary>
/// Journal phases run prepared, switching, then committed, or rolling-back after a fault.
/// </summary>
public static class InstallTransaction
{
  /// <summary>Return the private directory owned by Fensavik for <paramref name="installDirectory"/>.</summary>
  public static string GetStateDirectory(string installDirectory) => new InstallationPaths(installDirectory).StateDirectory;

  /// <summary>
  /// Read the update state installed into <paramref name="installDirectory"/>. Missing state means the directory has not
  /// been brought under update management yet; Fensavik intentionally does not infer an installed version heuristically.
  /// </summary>
  public static InstalledApplicationState? ReadInstalledState(string installDirectory)
  {
    var paths = new InstallationPaths(installDirectory);
    using var _ = paths.AcquireLock();
    // With a journal present the state file may not describe the tree now on disk.
    if (File.Exists(paths.JournalPath)) throw new InvalidOperationException("An interrupted installation must be recovered before reading its installed version.");
    return InstallationPaths.Read<InstalledApplicationState>(paths.StatePath);
  }

  /// <summary>
  /// Verify and extract the package, take a path-scoped directory lock, and recover any interrupted installation. No
  /// cancellation is possible once the mutation lock is held; preparation cancellation cleans the private stage.
  /// </summary>
  public static async Task<PreparedInstallation> PrepareAsync(
    InstallRequest request,
    string installDirectory,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    // Rejects an unparsable reported version before any file is opened.
    ReleaseVersion.Parse(request.CurrentVersion);
    var paths = new InstallationPaths(installDirectory);
    // The managed tree is renamed away and replaced during the switch, so the package must not
    // live inside it.
    if (InstallationPaths.IsWithin(request.PackagePath, paths.DirectoryPath))
      throw new ArgumentException("The package must be outside the managed installation directory.");
    // 64 hex characters are the 32 bytes of a SHA-256 digest.
    if (request.PackageSha256.Length != 64 || !request.PackageSha256.All(char.IsAsciiHexDigit))
      throw new ArgumentException("The container SHA-256 must contain exactly 64 hexadecimal characters.");
    // Kept open until the method returns, so the container hashed here stays the one verified and
    // extracted.
    using var packageLock = new FileStream(request.PackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    var containerHash = await SHA256.HashDataAsync(packageLock, cancellationToken);
    if (!CryptographicOperations.FixedTimeEquals(containerHash, Convert.FromHexString(request.PackageSha256)))
      throw new InvalidDataException("The prepared package container has changed.");
    using var verified = await UpdatePackage.VerifyAsync(
      request.PackagePath,
      request.PublicKeyPem,
      request.ApplicationId,
      request.ExpectedTarget,
      request.Limits,
      cancellationToken);
    // Last cancellation point; after the lock is taken nothing here observes the token.
    cancellationToken.ThrowIfCancellationRequested();
    // Not in a using: on success ownership passes to PreparedInstallation, on failure the catch
    // below releases it.
    var installationLock = paths.AcquireLock();
    string? stage = null;
    try
    {
      // Recovery runs first so the state read below matches the tree on disk.
      RecoverLocked(paths);
      if (!Directory.Exists(paths.DirectoryPath))
        throw new DirectoryNotFoundException("The existing application directory does not exist: " + paths.DirectoryPath);
      // Never generate the initial state seed under a writable stage that the future supervisor may replace before
      // inheriting, or retain, the mutation lock.
      InstallationPaths.CheckTree(paths.DirectoryPath);
      InstallationPermissions.CheckRenameAccess(paths.DirectoryPath);
      var previousState = InstallationPaths.Read<InstalledApplicationState>(paths.StatePath);
      if (previousState is not null && !string.Equals(previousState.ApplicationId, request.ApplicationId, StringComparison.Ordinal))
        throw new InvalidDataException("The installed application identity does not match.");
      // An unmanaged directory falls back to the reported version, so reported 1.4.0 with no state
      // requires a candidate above 1.4.0.
      var installedVersion = ReleaseVersion.Parse(previousState?.ReleaseVersion ?? request.CurrentVersion);
      // With recorded state 2.0.0 and a reported 2.1.0 the directory was changed outside this
      // library, and the update is refused.
      if (!request.AllowDowngrade && previousState is not null
                                  && ReleaseVersion.Parse(request.CurrentVersion).CompareTo(installedVersion) > 0)
      {
        throw new InvalidOperationException("The application reports a version newer than the recorded installed state. Reconcile an out-of-band installation before using automatic updates.");
      }
      var candidateVersion = ReleaseVersion.Parse(verified.Metadata.ReleaseVersion);
      // Equal versions are refused too, so 2.0.0 does not replace 2.0.0.
      if (!request.AllowDowngrade && candidateVersion.CompareTo(installedVersion) <= 0)
        throw new InvalidOperationException("An automatic update must be newer than the version installed under the installation lock.");
      // "N" gives 32 hex digits without hyphens, which name the stage and backup folders.
      var transactionId = Guid.NewGuid().ToString("N");
      stage = paths.Stage(transactionId);
      // Checked before extraction so a link already at the stage path is never written through.
      InstallationPaths.CheckPath(stage);
      await verified.ExtractAsync(stage, cancellationToken);
      InstallationPaths.CheckTree(stage);
      var journal = new InstallJournal
      {
        TransactionId = transactionId,
        Phase = "prepared",
        PreviousState = previousState,
        NewState = new InstalledApplicationState(request.ApplicationId, verified.Metadata.ReleaseVersion)
      };
      // The fallback version is what a failed apply reports as still installed.
      return new(paths, installationLock, journal, previousState?.ReleaseVersion ?? request.CurrentVersion);
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      // The lock is released even if deleting the stage throws.
      try
      {
        if (stage is not null) InstallationPaths.DeleteTree(stage);
      }
      finally
      {
        installationLock.Dispose();
      }
      throw;
    }
  }

  /// <summary>Prepare and apply one verified package without terminating the caller.</summary>
  public static async Task<InstallResult> ApplyAsync(
    InstallRequest request,
    string installDirectory,
    CancellationToken cancellationToken = default)
  {
    using var prepared = await PrepareAsync(request, installDirectory, cancellationToken);
    return await prepared.ApplyAsync(cancellationToken);
  }

  /// <summary>Recover an interrupted or committed transaction and return its final result, if any was in the journal.</summary>
  public static Task<InstallResult?> RecoverAsync(string installDirectory, CancellationToken cancellationToken = default)
  {
    cancellationToken.ThrowIfCancellationRequested();
    var paths = new InstallationPaths(installDirectory);
    using var _ = paths.AcquireLock();
    return Task.FromResult(RecoverLocked(paths));
  }

  /// <summary>Recover under a caller-held lock. Missing recovery paths are never guessed into a successful result.</summary>
  internal static InstallResult? RecoverLocked(InstallationPaths paths)
  {
    // No journal means nothing to recover, and null is returned.
    var journal = InstallationPaths.Read<InstallJournal>(paths.JournalPath);
    if (journal is null) return null;
    var stage = paths.Stage(journal.TransactionId);
    var backup = paths.Backup(journal.TransactionId);
    // Paths and versions from the journal are validated before anything is moved or deleted.
    InstallationPaths.CheckPath(stage);
    InstallationPaths.CheckPath(backup);
    ReleaseVersion.Parse(journal.NewState.ReleaseVersion);
    if (journal.PreviousState is not null) ReleaseVersion.Parse(journal.PreviousState.ReleaseVersion);

    // A committed journal keeps the new tree; this branch only finishes cleanup and can be
    // repeated after another crash.
    if (journal.Phase == "committed")
    {
      // Commit is persisted before result publication. The recorded rename's postcondition is therefore settled.
      if (!Directory.Exists(paths.DirectoryPath))
        throw new IOException("The committed installation directory is missing; automatic recovery cannot guess which tree is authoritative.");
      InstallationPaths.Write(paths.StatePath, journal.NewState);
      InstallationPaths.DeleteTree(backup);
      if (Directory.Exists(stage)) InstallationPaths.DeleteTree(stage);
      File.Delete(paths.JournalPath);
      // A stored result keeps its CleanupError, while the outcome fields are forced to the
      // commit's values.
      var result = (InstallationPaths.Read<InstallResult>(paths.ResultPath) ?? new())
        with { Success = true, RolledBack = false, Error = null, InstalledVersion = journal.NewState.ReleaseVersion };
      InstallationPaths.Write(paths.ResultPath, result);
      return result;
    }

    if (journal.Phase is not ("prepared" or "switching" or "rolling-back"))
      throw new InvalidDataException("Unknown installation journal phase.");

    // The evidence check runs only on first entry; once the backup has been moved back it no
    // longer exists, so a resumed rollback skips straight to the restore.
    if (journal.Phase != "rolling-back")
    {
      var hasPreviousTree = Directory.Exists(backup);
      // Stage and directory both present means neither rename happened yet.
      var hasInterruptedRename = Directory.Exists(stage) && Directory.Exists(paths.DirectoryPath);
      if (!hasPreviousTree && !hasInterruptedRename)
        throw new IOException("The interrupted installation cannot be recovered because its previous tree cannot be identified.");
      // Persisted before any move so a crash during restore resumes as a rollback.
      InstallationPaths.Write(paths.JournalPath, journal with { Phase = "rolling-back" });
    }
    if (Directory.Exists(backup))
    {
      // The recorded rename operation's exact postcondition is settled at startup, even when the failing invocation's
      // exception handler did not get a chance to persist the resulting journal phase.
      InstallationPaths.DeleteTree(paths.DirectoryPath);
      Directory.Move(backup, paths.DirectoryPath);
    }
    else if (!Directory.Exists(paths.DirectoryPath))
    {
      throw new IOException("The interrupted rollback cannot be recovered because its restored directory is missing.");
    }
    // Deleting the state returns a previously unmanaged directory to unmanaged.
    if (journal.PreviousState is null) File.Delete(paths.StatePath);
    else InstallationPaths.Write(paths.StatePath, journal.PreviousState);
    if (Directory.Exists(stage)) InstallationPaths.DeleteTree(stage);
    File.Delete(paths.JournalPath);
    // Success stays false even though recovery itself worked, because the requested release is not
    // installed.
    var rolledBack = new InstallResult
    {
      Success = false,
      RolledBack = true,
      InstalledVersion = journal.PreviousState?.ReleaseVersion,
      Error = "An interrupted installation was rolled back."
    };
    InstallationPaths.Write(paths.ResultPath, rolledBack);
    return rolledBack;
  }
}

/// <summary>
/// Holds the installation lock until disposed; it can be applied or written as a job once.
/// </summary>
public sealed class PreparedInstallation : IDisposable
{
  private readonly InstallationPaths Paths;
  private readonly InstallationLock InstallationLock;
  private readonly InstallJournal Journal;
  private readonly string PreviousVersion;
  private bool Applied;
  private bool Disposed;
  public string ReleaseVersion => Journal.NewState.ReleaseVersion;

  internal PreparedInstallation(
    InstallationPaths paths,
    InstallationLock installationLock,
    InstallJournal journal,
    string previousVersion)
  {
    Paths = paths;
    InstallationLock = installationLock;
    Journal = journal;
    PreviousVersion = previousVersion;
  }

  /// <summary>
  /// Apply this immutable prepared package in-process. Cancellation is intentionally ignored once the mutation begins:
  /// any fault before the temporary state journal exists removes the stage, and every later fault converges to either
  /// the previous or new tree during the next locked recovery.
  /// </summary>
  public Task<InstallResult> ApplyAsync(CancellationToken cancellationToken = default)
  {
    ObjectDisposedException.ThrowIf(Disposed, this);
    if (Applied) throw new InvalidOperationException("This installation has already been applied.");
    cancellationToken.ThrowIfCancellationRequested();
    var stage = Paths.Stage(Journal.TransactionId);
    var backup = Paths.Backup(Journal.TransactionId);
    // Both trees are checked again since they may have changed after preparation.
    InstallationPaths.CheckTree(Paths.DirectoryPath);
    InstallationPaths.CheckTree(stage);
    InstallationPaths.CheckPath(backup);
    // Directory.Move cannot target an existing path, and recovery would treat a foreign backup as
    // this transaction's previous tree.
    if (Directory.Exists(backup) || File.Exists(backup))
      throw new IOException("The transaction backup path already exists; it is not owned by this installation.");
    // Set before the first write so a failed apply cannot be retried and Dispose leaves stage
    // cleanup to this method.
    Applied = true;
    InstallResult result;
    var committed = false;
    try
    {
      InstallationPaths.Write(Paths.JournalPath, Journal);
      InstallationPaths.Write(Paths.JournalPath, Journal with { Phase = "switching" });
      // Old tree out first, then stage in; a crash between leaves only the backup, which recovery
      // moves back.
      Directory.Move(Paths.DirectoryPath, backup);
      Directory.Move(stage, Paths.DirectoryPath);
      // State is replaced only after the whole application tree has been switched. The result file is record
      // completion bookkeeping; an interrupted copy is ignorable because state and restored tree remain coherent.
      InstallationPaths.Write(Paths.StatePath, Journal.NewState);
      // From this write on, recovery keeps the new tree instead of rolling back.
      InstallationPaths.Write(Paths.JournalPath, Journal with { Phase = "committed" });
      committed = true;
      result = new() { Success = true, InstalledVersion = Journal.NewState.ReleaseVersion };
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      try
      {
        // Without a journal nothing was moved; the stage is removed below.
        if (File.Exists(Paths.JournalPath)) InstallTransaction.RecoverLocked(Paths);
        result = new()
        {
          Success = false,
          RolledBack = true,
          InstalledVersion = PreviousVersion,
          Error = error.Message
        };
      }
      catch (Exception recoveryError) when (recoveryError is not OutOfMemoryException and not StackOverflowException)
      {
        // RolledBack false: the journal stays for the next locked recovery to settle the tree.
        result = new()
        {
          Success = false,
          RolledBack = false,
          Error = error.Message + " Recovery failed: " + recoveryError.Message
        };
      }
    }
    // Cleanup faults after commit are reported in CleanupError without turning success into
    // failure.
    if (committed)
    {
      try
      {
        InstallationPaths.DeleteTree(backup);
        File.Delete(Paths.JournalPath);
      }
      catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
      {
        // The next recovery will treat the already-recorded commit as settled rather than rolling it back.
        result = result with { CleanupError = error.Message };
      }
    }
    // Recovery discards an uncommitted transaction stage. Removing that path again here must not erase or hide the
    // bounded rollback/commit result or its cleanup diagnostic.
    try
    {
      // A journal left behind keeps the stage for the next recovery.
      if (!File.Exists(Paths.JournalPath)) InstallationPaths.DeleteTree(stage);
      InstallationPaths.Write(Paths.ResultPath, result);
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      result = result with
      {
        CleanupError = (result.CleanupError is not null ? result.CleanupError + " " : string.Empty)
          + error.Message
      };
    }
    return Task.FromResult(result);
  }

  /// <summary>
  /// Hand this installation to the install script: copy the verified stage to snapshot/ in a new job folder under
  /// <paramref name="root"/>, named by the transaction id, with the records the script copies into the state directory,
  /// and remove the stage, which the script creates again and owns from then on. Returns the job folder.
  /// </summary>
  internal string WriteJob(string root)
  {
    var stage = Paths.Stage(Journal.TransactionId);
    var directory = Path.Combine(root, Journal.TransactionId);
    var snapshot = Path.Combine(directory, "snapshot");
    // Folders are created first, the stage itself included, so empty folders survive in the
    // snapshot.
    foreach (var folder in Directory.EnumerateDirectories(stage, "*", SearchOption.AllDirectories).Prepend(stage))
      Directory.CreateDirectory(Path.Combine(snapshot, Path.GetRelativePath(stage, folder)));
    foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
      File.Copy(file, Path.Combine(snapshot, Path.GetRelativePath(stage, file)));
    // Every journal and result record the script may need is written in advance in this library's
    // JSON form.
    foreach (var phase in new[] { "switching", "committed", "rolling-back" })
      InstallationPaths.Write(Path.Combine(directory, phase + ".json"), Journal with { Phase = phase });
    InstallationPaths.Write(Path.Combine(directory, "new-state.json"), Journal.NewState);
    if (Journal.PreviousState is not null) InstallationPaths.Write(Path.Combine(directory, "old-state.json"), Journal.PreviousState);
    foreach (var name in new[] { "success", "restarted" })
      InstallationPaths.Write(Path.Combine(directory, name + ".json"), new InstallResult { Success = true, InstalledVersion = ReleaseVersion });
    InstallationPaths.Write(Path.Combine(directory, "failure.json"), new InstallResult
    {
      RolledBack = true,
      InstalledVersion = PreviousVersion,
      Error = "The install script failed and restored the previous installation."
    });
    // From here Dispose finds no stage to delete and only releases the lock.
    InstallationPaths.DeleteTree(stage);
    Applied = true;
    return directory;
  }

  public void Dispose()
  {
    // Repeated disposal does nothing; the lock is released even if the stage deletion throws.
    if (Disposed) return;
    Disposed = true;
    try
    {
      if (!Applied) InstallationPaths.DeleteTree(Paths.Stage(Journal.TransactionId));
    }
    finally
    {
      InstallationLock.Dispose();
    }
  }
}
