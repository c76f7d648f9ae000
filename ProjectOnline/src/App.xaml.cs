/*
 * Runs one tray instance per user and session. It parses the command line, handles the copy,
 * install and uninstall modes, and claims a named mutex before building the command channel,
 * notifications, update service and tray. A second launch without install or uninstall just exits.
 * With either option, it asks the running instance to exit over the command channel and then waits
 * for the mutex. The shared Stopping flag makes teardown happen once and lets startup stop early
 * if a shutdown began during an await. ReleaseInstance frees the channel and mutex, either from
 * OnExit or just before an installer ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Fensavik;

namespace ProjectOnline;

public partial class App : Application
{
    /// <summary>
    /// Named "Local\" plus the instance id, so it lives in the session namespace and is keyed by
    /// the user's SID.
    /// </summary>
    private Mutex? InstanceMutex;
    /// <summary>
    /// Tracks whether this process holds the mutex. ReleaseInstance releases it only when this is
    /// true, because releasing a mutex the thread does not own throws.
    /// </summary>
    private bool OwnsInstanceMutex;
    private InstanceControl? InstanceCommands;
    private TrayController? Tray;
    private UpdateService? Updates;
    /// <summary>
    /// Set by ShutdownAsync or InstallUpdateAsync and never cleared, so later shutdown requests and
    /// update installs see that teardown has begun.
    /// </summary>
    private bool Stopping;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A parse error shows the message and exits with code 2, before any instance, registry or
        // file work.
        CommandLineOptions options;
        try
        {
            options = CommandLineOptions.Parse(e.Args);
        }
        catch (ArgumentException exception)
        {
            MessageBox.Show(
                exception.Message + "\n\nUse --help to see the available options.",
                "ProjectOnline command line",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // Informational output such as usage text is shown, and the process exits with code 0
        // without claiming the instance.
        if (options.Information != null)
        {
            MessageBox.Show(options.Information, "ProjectOnline", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        try
        {
            // Copy mode copies the running directory to the default install directory off the UI
            // thread. It exits with 0 on success or 1 on failure, and never runs the tray.
            if (options.CopyFiles)
            {
                try
                {
                    await Task.Run(() => Installation.CopyFiles(AppContext.BaseDirectory, Installation.DefaultDirectory));
                    Shutdown(0);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                {
                    MessageBox.Show(
                        "Could not copy ProjectOnline.\n\n" + exception.Message + "\n\nCopying will be offered again on the next launch.",
                        "ProjectOnline installation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    Shutdown(1);
                }
                return;
            }

            // An elevated process that must install or uninstall relaunches itself unelevated with
            // the same options and exits, so that work never runs elevated.
            var (installed, pending) = ApplicationStorage.ReadInstallationState();
            if (DesktopProcess.IsElevated()
                && (options.Uninstall || Installation.IsRequired(installed, pending, options.Install)))
            {
                DesktopProcess.StartUnelevated(ApplicationStorage.ExecutablePath, options);
                Shutdown();
                return;
            }

            // Waits on the process id given by the WaitForExit option, the same call used later
            // with the exiting instance's id.
            await Installation.WaitForPreviousProcessAsync(options.WaitForExit);

            using (var identity = WindowsIdentity.GetCurrent())
            {
                // Falls back to the user name only when no SID is available. The mutex is per user
                // in the session namespace, and the command channel adds the session id, e.g. user
                // S-1-5-21-x in session 1 gives channel "Fensavik.ProjectOnline.S-1-5-21-x.1".
                string user = identity.User?.Value ?? Environment.UserName;
                string instanceId = "Fensavik.ProjectOnline." + user;
                using (var process = Process.GetCurrentProcess())
                {
                    string commandChannel = $"{instanceId}.{process.SessionId}";
                    // Requests initial ownership; OwnsInstanceMutex reports whether creation
                    // actually granted it.
                    InstanceMutex = new Mutex(true, "Local\\" + instanceId, out OwnsInstanceMutex);

                    if (!TryAcquireInstance())
                    {
                        if (!options.Install && !options.Uninstall)
                        {
                            Shutdown();
                            return;
                        }

                        int previousProcessId;
                        try
                        {
                            // Communication failures are rewrapped as IOException, which the outer
                            // handler shows as a "could not start/uninstall" message.
                            previousProcessId = await InstanceControl.RequestExitAsync(commandChannel);
                        }
                        catch (Exception exception) when (exception is OperationCanceledException or IOException or TimeoutException)
                        {
                            throw new IOException("Could not contact the running ProjectOnline instance. Exit it from the tray and repeat the command.", exception);
                        }

                        await Installation.WaitForPreviousProcessAsync(previousProcessId);

                        // Even after the old process has exited, the mutex is polled every 100 ms
                        // for up to 30 s before giving up with a TimeoutException.
                        var waiting = Stopwatch.StartNew();
                        while (!TryAcquireInstance())
                        {
                            if (waiting.Elapsed > TimeSpan.FromSeconds(30))
                                throw new TimeoutException("The running ProjectOnline instance did not exit. Close it and repeat the command.");
                            await Task.Delay(100);
                        }
                    }

                    // Uninstall clears only registry state and exits. The mutex stays held until
                    // OnExit releases it.
                    if (options.Uninstall)
                    {
                        ApplicationStorage.ResetInstallation();
                        Shutdown();
                        return;
                    }

                    // A true result means the installation step wants this process to end rather
                    // than go on to run the tray.
                    if (await Installation.RunAsync(options.Install))
                    {
                        Shutdown();
                        return;
                    }

                    // An exit request arriving on the command channel is marshalled to the UI
                    // thread and routed into ShutdownAsync.
                    InstanceCommands = new InstanceControl(commandChannel, () => Dispatcher.BeginInvoke(new Action(ShutdownAsync)));
                    var notifications = new NotificationService();
                    notifications.Initialize();

                    try
                    {
                        // Cleanup runs off the UI thread. A failure is logged by exception type
                        // only and does not stop startup.
                        await Task.Run(() => UpdateInstaller.CleanupCompletedJobs());
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                    {
                        ApplicationStorage.Log("Updates: cleanup failed: " + exception.GetType().Name + ".");
                    }
                    // A shutdown may have started through the command channel during the await.
                    // Updates and Tray are still null then, so startup simply stops.
                    if (Stopping)
                        return;

                    try
                    {
                        // If construction fails, Updates stays null and the tray still runs. Every
                        // later use goes through Updates?, except InstallUpdateAsync, which only
                        // this service calls.
                        Updates = new UpdateService(Dispatcher, InstallUpdateAsync, null, null, null, null, null, null);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
                    {
                        ApplicationStorage.Log("Updates: initialization failed: " + exception.GetType().Name + ".");
                        MessageBox.Show(
                            "Updates are disabled because their settings, history or public key could not be loaded.\n\n" + exception.GetType().Name + "\n\nCorrect the files in the data folder and restart ProjectOnline.",
                            "ProjectOnline updates",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }

                    // The tray's last callback reloads the update configuration, presumably after
                    // the user edits the config file.
                    Tray = new TrayController(Dispatcher, notifications, ShutdownAsync, ApplicationStorage.ConfigPath, null, null,
                        () => Updates?.ReloadConfiguration());
                    await Tray.ReloadAsync();
                    // The update service starts only after the tray has loaded its configuration.
                    Updates?.Start();
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // For uninstall, a failure exits with code 1. Otherwise ShutdownAsync disposes
            // whatever was already created and then exits.
            string action = options.Uninstall ? "uninstall" : "start";
            MessageBox.Show(
                "ProjectOnline could not " + action + ".\n\n" + exception.Message,
                "ProjectOnline",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            if (options.Uninstall)
                Shutdown(1);
            else
                ShutdownAsync();
        }
    }

    /// <summary>
    /// Passed to UpdateService as its install callback. It hands a verified update to the
    /// installer, which restarts the executable from the current directory.
    /// </summary>
    private async Task InstallUpdateAsync(PreparedUpdate prepared, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Stopping)
            throw new OperationCanceledException(token);

        // Refuses when the data directory equals the app directory or lies inside it. The
        // separator is appended so that C:\App\Data is refused while C:\AppData is not.
        string directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        string dataDirectory = Path.GetFullPath(ApplicationStorage.DataDirectory);
        if (dataDirectory.Equals(directory, StringComparison.OrdinalIgnoreCase)
            || dataDirectory.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("User data must be outside the application directory before updating.");

        // Setting Stopping first makes any ShutdownAsync call during the handoff a no-op, and
        // blocks a second install.
        Stopping = true;
        Updates!.StopForInstallation();
        try
        {
            if (Tray != null)
                await Tray.DisposeAsync();
            token.ThrowIfCancellationRequested();
            ApplicationStorage.Log("Updates: handing verified " + prepared.Metadata.ReleaseVersion + " to installer.");
            // BeforeExit runs on the UI thread, the thread that acquired the mutex, and releases
            // the instance so the restarted process can claim the mutex and channel.
            await Task.Run(() => prepared.InstallAndExitAsync(new InstallationOptions
            {
                InstallDirectory = directory,
                Restart = new RestartOptions
                {
                    ExecutablePath = Path.Combine(directory, "ProjectOnline.exe"),
                    WorkingDirectory = directory
                },
                BeforeExit = cancellation => Dispatcher.InvokeAsync(() =>
                {
                    Updates.BeforeExit(cancellation);
                    ReleaseInstance();
                }).Task
            }, token), token);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // On failure, Stopping stays true and the app exits with code 1 after telling the user
            // to restart.
            ApplicationStorage.Log($"Updates: installation handoff failed: {exception.GetType().Name}, HRESULT 0x{exception.HResult:X8}.");
            MessageBox.Show(
                "Installation did not complete. Start ProjectOnline again to resume monitoring.\n\n" + exception.GetType().Name,
                "ProjectOnline updates",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Waits with a zero timeout, so it never blocks. An abandoned mutex counts as acquired,
    /// because WaitOne grants ownership even when it throws AbandonedMutexException.
    /// </summary>
    private bool TryAcquireInstance()
    {
        if (OwnsInstanceMutex)
            return true;
        try
        {
            OwnsInstanceMutex = InstanceMutex!.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            OwnsInstanceMutex = true;
        }
        return OwnsInstanceMutex;
    }

    /// <summary>
    /// Stopping makes repeated calls no-ops. The update service is disposed before the tray, and
    /// Shutdown runs in finally even if either dispose throws.
    /// </summary>
    private async void ShutdownAsync()
    {
        if (Stopping)
            return;
        Stopping = true;
        try
        {
            if (Updates != null)
                await Updates.DisposeAsync();
            if (Tray != null)
                await Tray.DisposeAsync();
        }
        finally
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Cancels pending update work before teardown begins; the session end itself is not cancelled.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        Updates?.CancelPending();
        ShutdownAsync();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ReleaseInstance();
        base.OnExit(e);
    }

    /// <summary>
    /// Nulls each field after disposing it. A call from OnExit after the installer's BeforeExit
    /// already ran therefore does nothing more.
    /// </summary>
    private void ReleaseInstance()
    {
        InstanceCommands?.Dispose();
        InstanceCommands = null;
        if (InstanceMutex != null)
        {
            if (OwnsInstanceMutex)
                InstanceMutex.ReleaseMutex();
            InstanceMutex.Dispose();
            InstanceMutex = null;
            OwnsInstanceMutex = false;
        }
    }
}
