using System.Diagnostics;

namespace Fensavik;

/// <summary>Removes the install-and-exit jobs whose scripts have ended, with what they left behind.</summary>
public static class UpdateInstaller
{
  /// <summary>The per-user folder that holds one folder per install-and-exit job, named by its transaction id.</summary>
  internal static string JobsRoot =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
      "Fensavik", "jobs");

  /// <summary>
  /// Remove every job whose worker and supervisor no longer run, with the stage it owns but did not switch in and the
  /// active-script lease it holds; a job still running is deferred. Nothing here gives
  /// <see cref="StartupCleanupOptions.AllowElevation"/> a use: the scripts run as this user and leave nothing that needs
  /// more rights, so it is ignored.
  /// </summary>
  public static StartupCleanupReport CleanupCompletedJobs(StartupCleanupOptions? options = null)
  {
    int removed = 0, deferred = 0;
    // Creating the root lets the first run work when no job has been made yet.
    foreach (var directory in Directory.CreateDirectory(JobsRoot).EnumerateDirectories())
    {
      // A missing or unreadable job.json gives null, and that folder is removed at once.
      var job = InstallationPaths.Read<ScriptJob>(Path.Combine(directory.FullName, "job.json"));
      // The job is deferred while either script is still running.
      if (job is not null && (IsRunning(job.WorkerId, job.WorkerStart) || IsRunning(job.SupervisorId, job.SupervisorStart)))
      {
        deferred++;
        continue;
      }
      if (job is not null)
      {
        var paths = new InstallationPaths(job.InstallDirectory);
        var lease = Path.Combine(paths.StateDirectory, "active-script");
        // A stage that a journal names is left for recovery, which needs it to tell the trees apart.
        if (File.Exists(Path.Combine(directory.FullName, "stage-owned")) && !File.Exists(paths.JournalPath))
          InstallationPaths.DeleteTree(paths.Stage(job.Id));
        // The lease is removed only when it names this job, so the lease of another job stays.
        if (File.Exists(Path.Combine(lease, job.Id))) InstallationPaths.DeleteTree(lease);
      }
      // The folder goes last, after the stage and lease it points to.
      directory.Delete(true);
      removed++;
    }
    return new(removed, deferred);
  }

  internal static long StartTime(Process process) => process.StartTime.ToFileTimeUtc();

  /// <summary>True when process <paramref name="id"/> runs and started at <paramref name="start"/>, so its id was not reused.</summary>
  private static bool IsRunning(int id, long start)
  {
    try
    {
      using var process = Process.GetProcessById(id);
      // Linux derives start times from the boot time, which each process reads with a few milliseconds of jitter.
      return Math.Abs(StartTime(process) - start) < TimeSpan.TicksPerSecond;
    }
    catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
    {
      // A missing process or an unreadable start time counts as not running.
      return false;
    }
  }
}
