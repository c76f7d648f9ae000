/*
 * Runs a Windows tray app that watches a list of configured targets, giving each one its own tray
 * icon and a submenu in one shared context menu. ReloadAsync reads the configuration and builds a
 * Session per target. It then stops the previous generation and starts a thread-pool monitor loop
 * for each new session, plus an optional custom icon load. Check results are marshalled back to
 * the dispatcher through ApplyResult, which updates state, icons, tooltips and notifications; a
 * one-second dispatcher timer re-runs alert checks. The Lifecycle semaphore keeps reload and
 * disposal from overlapping. Callbacks from old sessions or a cancelled generation are dropped by
 * checking Sessions membership and the Cancellation token.
 */
namespace ProjectOnline;

using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

internal sealed class TrayController : IAsyncDisposable
{
    private readonly Dispatcher Dispatcher;
    private readonly NotificationService Notifications;
    private readonly ContextMenuStrip Menu = new();
    private readonly ToolStripMenuItem StartupItem = new("Launch at system startup");
    private readonly ToolStripMenuItem ReloadItem = new("Reload configuration");
    private readonly ToolStripMenuItem SuspendItem = new("Suspend");
    /// <summary>
    /// Starts hidden; each target submenu is inserted directly above this separator, so targets sit
    /// at the top of the menu in configuration order.
    /// </summary>
    private readonly ToolStripSeparator TargetsSeparator = new() { Available = false };
    private readonly TrayIcons DefaultIcons = new();
    private readonly NotifyIcon AppIcon;
    private readonly DispatcherTimer AlertTimer;
    /// <summary>
    /// Monotonic elapsed time passed to TargetState.TakeAlert, so alert timing does not depend on
    /// the injectable Clock.
    /// </summary>
    private readonly Stopwatch Uptime = Stopwatch.StartNew();
    /// <summary>
    /// Replaced as a whole on each reload; methods check Contains against it to ignore late
    /// callbacks from disposed sessions.
    /// </summary>
    private List<Session> Sessions = [];
    /// <summary>
    /// Cancelled and then recreated by StopMonitoringAsync, so each generation of workers gets a
    /// fresh, uncancelled token.
    /// </summary>
    private CancellationTokenSource Cancellation = new();
    private Task[] Workers = [];
    /// <summary>
    /// Held by ReloadAsync and DisposeAsync so that a stop-and-start and a teardown never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim Lifecycle = new(1);
    /// <summary>
    /// Checked before the semaphore wait, so a second Reload click during a reload is ignored
    /// rather than queued.
    /// </summary>
    private bool Reloading;
    private bool Disposed;
    private readonly Action Exit;
    private readonly string ConfigurationPath;
    private readonly TimeProvider Clock;
    private readonly MonitoringPreferences Preferences;
    private readonly Action? ConfigurationReloaded;
    public TrayController(Dispatcher dispatcher, NotificationService notifications, Action exit, string configurationPath, TimeProvider? clock = null, MonitoringPreferences? preferences = null, Action? configurationReloaded = null)
    {
        Dispatcher = dispatcher;
        Notifications = notifications;
        Exit = exit;
        ConfigurationPath = configurationPath;
        Clock = clock ?? TimeProvider.System;
        Preferences = preferences ?? new(ApplicationStorage.RegistryPath);
        ConfigurationReloaded = configurationReloaded;
        Menu.Items.Add(TargetsSeparator);
        Menu.Items.Add(SuspendItem);
        // RunUiAction shows any exception from a menu action in a message box instead of letting
        // it escape the UI event handler.
        SuspendItem.Click += (_, _) => RunUiAction(ToggleSuspended);
        Menu.Items.Add("Open configuration", null, (_, _) => RunUiAction(ApplicationStorage.OpenConfiguration));
        // ReloadAsync catches its own load failures and always releases its state in finally, so
        // this async handler does not leave the menu disabled.
        ReloadItem.Click += async (_, _) => await ReloadAsync();
        Menu.Items.Add(ReloadItem);
        Menu.Items.Add("Open data folder", null, (_, _) => RunUiAction(ApplicationStorage.OpenDataDirectory));
        Menu.Items.Add(new ToolStripSeparator());
        Menu.Items.Add(StartupItem);
        // The informational version is cut at the first '+', so only the part before any build
        // metadata is shown.
        Menu.Items.Add("About", null, (_, _) => RunUiAction(() => MessageBox.Show($"ProjectOnline by Contoso, v.{typeof(TrayController).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0]}", "About")));
        Menu.Items.Add("Exit", null, (_, _) => Exit());
        StartupItem.Click += (_, _) => RunUiAction(() =>
        {
            // The registry is read again after the toggle, so the check mark reflects what was
            // actually stored.
            ApplicationStorage.SetStartup(!ApplicationStorage.IsStartupEnabled());
            StartupItem.Checked = ApplicationStorage.IsStartupEnabled();
        });
        // Startup state is refreshed each time the menu opens; if reading it throws, the item is
        // shown unchecked and disabled, and the error is logged.
        Menu.Opening += (_, _) =>
        {
            try
            {
                StartupItem.Checked = ApplicationStorage.IsStartupEnabled();
                StartupItem.Enabled = true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                StartupItem.Checked = false;
                StartupItem.Enabled = false;
                ApplicationStorage.Log($"Cannot read startup registration: {exception.GetType().Name}.");
            }
        };
        AppIcon = new NotifyIcon { Icon = DefaultIcons.Get(null), Text = "ProjectOnline: no targets configured", ContextMenuStrip = Menu, Visible = true };
        AppIcon.DoubleClick += (_, _) => RunUiAction(ApplicationStorage.OpenConfiguration);
        // This constructor starts the timer at once, ticking every second at background priority
        // on the given dispatcher.
        AlertTimer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => SendAlerts(), dispatcher);
    }

    /// <summary>
    /// Loads the configuration and builds the new sessions before the running ones are stopped. As
    /// a result, a load error leaves the previous sessions monitoring unchanged.
    /// </summary>
    public async Task ReloadAsync()
    {
        if (Reloading || Disposed) return;
        Reloading = true;
        // Pause and enable toggles are disabled for the whole reload so they cannot change
        // preferences while sessions are swapped.
        ReloadItem.Enabled = false;
        SuspendItem.Enabled = false;
        foreach (var session in Sessions)
            session.EnabledItem.Enabled = false;
        await Lifecycle.WaitAsync();
        var prepared = new List<Session>();
        try
        {
            var settings = Configuration.Load(ConfigurationPath);
            var suspended = Preferences.IsSuspended();
            // If a Session constructor throws partway through the list, the sessions already built
            // in prepared are disposed in finally.
            foreach (var target in settings)
                prepared.Add(new(target, Menu,
                    icons => Notifications.ShowFailure(target, icons),
                    ToggleTarget,
                    ForceCheck,
                    Preferences.IsTargetEnabled(target.Id),
                    Clock));
            // Cancels and awaits the old workers and manual checks, disposes the old sessions and
            // creates a new CancellationTokenSource. The token read below therefore belongs to the
            // new generation.
            await StopMonitoringAsync();
            // DisposeAsync sets Disposed before waiting on Lifecycle, so disposal can start during
            // the await above. The prepared sessions are then discarded in finally.
            if (Disposed) return;
            Sessions = prepared;
            // Ownership passes to Sessions here; emptying prepared stops finally from disposing
            // the live sessions.
            prepared = [];
            SuspendItem.Checked = suspended;
            // The main icon is hidden as soon as any target shows its own icon. With zero targets
            // Any is false, so it stays visible.
            AppIcon.Visible = !Sessions.Any(session => session.Settings.Check.ShowIcon);
            AppIcon.Text = Sessions.Count == 0 ? "ProjectOnline: no targets configured" : "ProjectOnline";
            AppIcon.Icon = DefaultIcons.Get(null);
            TargetsSeparator.Available = Sessions.Count > 0;
            var token = Cancellation.Token;
            var workers = new List<Task>();
            foreach (var session in Sessions)
            {
                Menu.Items.Insert(Menu.Items.IndexOf(TargetsSeparator), session.MenuItem);
                // A target is paused when it is globally suspended or when its own Enabled item is
                // unchecked.
                session.Monitor.Control.SetPaused(suspended || !session.EnabledItem.Checked);
                UpdateMaintenance(session);
                session.Tray.Visible = session.Settings.Check.ShowIcon;
                // The token is also given to Task.Run, so a task whose token is already cancelled
                // never starts.
                workers.Add(Task.Run(() => MonitorAsync(session, token), token));
                // Custom icons are loaded only for targets that have an icon source and no
                // configuration error; the others keep the built-in set.
                if (session.Settings.Check.ConfigurationError is null && session.Settings.IconSource is not null)
                    workers.Add(LoadIconAsync(session, token));
            }
            Workers = [.. workers];
            ConfigurationReloaded?.Invoke();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            if (!Disposed)
            {
                // The error icon replaces the main icon only when no sessions are running.
                // Otherwise the earlier sessions stay as they were.
                if (Sessions.Count == 0)
                {
                    AppIcon.Visible = true;
                    AppIcon.Icon = DefaultIcons.Get(TargetStatus.Error);
                    AppIcon.Text = "ProjectOnline: configuration error";
                }
                ApplicationStorage.Log($"Configuration load failed: {exception.GetType().Name}.");
                MessageBox.Show($"Could not load {ConfigurationPath}\n\n{exception.Message}\n\nFix the configuration and select Reload configuration.", "ProjectOnline", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            foreach (var session in prepared) session.Dispose();
            Reloading = false;
            if (!Disposed)
            {
                ReloadItem.Enabled = true;
                SuspendItem.Enabled = true;
                foreach (var session in Sessions)
                    session.EnabledItem.Enabled = true;
            }
            // Released in finally, so the early return on disposal still frees DisposeAsync, which
            // is waiting on the semaphore.
            Lifecycle.Release();
        }
    }

    /// <summary>
    /// Runs on the thread pool. Each result is queued to the dispatcher with BeginInvoke, so
    /// ApplyResult and all UI changes happen on the UI thread.
    /// </summary>
    private async Task MonitorAsync(Session session, CancellationToken token)
    {
        try
        {
            await session.Monitor.RunAsync(result => Dispatcher.BeginInvoke(() => ApplyResult(session, result)), token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            ApplicationStorage.Log($"Monitoring stopped: {error.GetType().Name}, HRESULT 0x{error.HResult:X8}.");
            Dispatcher.BeginInvoke(() =>
            {
                // The session may have been replaced or disposed before this queued callback runs.
                if (Disposed || !Sessions.Contains(session)) return;
                UpdateMaintenance(session);
                // A target whose last status is Ok or Off is left as it is. Any other status is
                // shown as failure with a notification, because monitoring will not resume until
                // the next reload.
                if (session.State.Status is TargetStatus.Ok or TargetStatus.Off) return;
                session.SetIcon(session.Icons.Get(TargetStatus.Failure));
                session.Tray.Text = Tooltip($"{session.Settings.Id}: monitoring stopped; reload configuration");
                Notifications.ShowFailure(session.Settings, session.Icons);
            });
        }
    }

    /// <summary>
    /// Applies one check result on the UI thread. A result carries the control version that was
    /// current when its check began. If the target was paused or re-enabled since then, the
    /// versions differ and the result is stale.
    /// </summary>
    private void ApplyResult(Session session, CheckResult result)
    {
        if (Disposed || Cancellation.IsCancellationRequested || !Sessions.Contains(session)) return;
        var control = session.Monitor.Control.Read();
        var staleControl = result.ControlVersion is { } version && version != control.Version;
        // Stale automatic results are dropped. Stale manual results continue, so the user still
        // gets a notification.
        if (staleControl && !result.IsManual) return;
        var previous = session.State.Status;
        // State changes for any automatic result, or for a manual result that is neither stale nor
        // taken while paused. Example: a manual check on a paused target only shows a
        // notification.
        if (!result.IsManual || !staleControl && !control.Paused)
            session.State.Apply(result, Clock.GetLocalNow().DateTime, control.Paused);
        RefreshStatus(session);
        // Clears any outstanding notification when a failure recovers, when the status is now Ok,
        // or when the target has just turned Off.
        if (previous is TargetStatus.Failure && session.State.Status is not TargetStatus.Failure || session.State.Status is TargetStatus.Ok || session.State.Status is TargetStatus.Off && previous is not TargetStatus.Off)
            Notifications.Clear(session.Settings.Id);
        // A manual check always replaces any notification with one that reports its outcome. The
        // return value of TakeAlert is ignored, so a failure is shown either way.
        if (result.IsManual)
        {
            Notifications.Clear(session.Settings.Id);
            if (result.Success)
                Notifications.ShowSuccess(session.Settings, session.Icons);
            else
            {
                session.State.TakeAlert(Uptime.Elapsed);
                Notifications.ShowFailure(session.Settings, session.Icons);
            }
            return;
        }
        SendAlert(session);
    }

    private void ForceCheck(Session session)
    {
        // Ignored during a reload, while an earlier manual check is still running, or when the
        // target has a configuration Error status.
        if (Disposed || Reloading || !Sessions.Contains(session) || !session.ManualCheck.IsCompleted || session.State.Status == TargetStatus.Error) return;
        session.CheckItem.Enabled = false;
        // Kept on the session so StopMonitoringAsync can await it and RefreshStatus can keep Check
        // now disabled until it completes.
        session.ManualCheck = ForceCheckAsync(session, Cancellation.Token);
    }

    private async Task ForceCheckAsync(Session session, CancellationToken token)
    {
        // The version and start time are captured before the await. A synthetic failure then
        // counts as stale if the target is toggled during the check.
        var control = session.Monitor.Control.Read();
        var startedAt = Clock.GetLocalNow().DateTime;
        try
        {
            var result = await session.Monitor.ForceCheckAsync(token);
            ApplyResult(session, result);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            ApplicationStorage.Log($"Manual check failed: {error.GetType().Name}, HRESULT 0x{error.HResult:X8}.");
            ApplyResult(session, new CheckResult(false, "Manual check failed") { IsManual = true, ControlVersion = control.Version, StartedAt = startedAt });
        }
        finally
        {
            // Check now is re-enabled only for a session that is still current and not in Error
            // status.
            if (!Disposed && !token.IsCancellationRequested && Sessions.Contains(session))
                session.CheckItem.Enabled = session.State.Status != TargetStatus.Error;
        }
    }

    private async Task LoadIconAsync(Session session, CancellationToken token)
    {
        TrayIcons? icons = null;
        try
        {
            // Icon loading runs on the thread pool. The swap below happens after the await, once
            // the session is confirmed to be current.
            icons = await Task.Run(() => IconLoader.LoadAsync(session.Settings, token), token);
            if (token.IsCancellationRequested || Disposed || !Sessions.Contains(session)) return;
            var previous = session.Icons;
            // The new icon is applied before Icons is replaced and the old set disposed, so the
            // tray never refers to a disposed icon.
            session.SetIcon(icons.Get(session.State.Status));
            session.Icons = icons;
            // Clearing the local variable hands the set to the session; otherwise the finally
            // block would dispose icons that are in use.
            icons = null;
            previous.Dispose();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
            // On failure the session keeps the built-in icons it was created with.
            ApplicationStorage.Log($"Icon unavailable; using built-in icon: {error.GetType().Name}.");
        }
        finally
        {
            icons?.Dispose();
        }
    }

    /// <summary>
    /// Timer callback: alerts are re-evaluated for every current session, once per second.
    /// </summary>
    private void SendAlerts()
    {
        foreach (var session in Sessions) SendAlert(session);
    }

    private void SendAlert(Session session)
    {
        // Maintenance state is brought up to date before asking whether an alert is due, so a
        // window that just started or ended is taken into account.
        if (Disposed || Cancellation.IsCancellationRequested) return;
        UpdateMaintenance(session);
        if (session.State.TakeAlert(Uptime.Elapsed))
            Notifications.ShowFailure(session.Settings, session.Icons);
    }

    /// <summary>
    /// A notification is cleared and the display refreshed only when TargetState.UpdateMaintenance
    /// returns true.
    /// </summary>
    private void UpdateMaintenance(Session session)
    {
        if (!session.State.UpdateMaintenance(Clock.GetLocalNow().DateTime, session.Monitor.Control.Read().Paused))
            return;
        Notifications.Clear(session.Settings.Id);
        RefreshStatus(session);
    }

    private void ToggleTarget(Session session)
    {
        // The preference is saved first, then the check mark and the pause flag are updated. A
        // global suspend keeps the target paused even when it is enabled.
        if (Disposed || Reloading || !Sessions.Contains(session)) return;
        var enabled = !session.EnabledItem.Checked;
        Preferences.SetTargetEnabled(session.Settings.Id, enabled);
        session.EnabledItem.Checked = enabled;
        session.Monitor.Control.SetPaused(SuspendItem.Checked || !enabled);
        UpdateMaintenance(session);
    }

    /// <summary>
    /// Saves the global flag, then pauses or resumes every session, leaving disabled targets
    /// paused.
    /// </summary>
    private void ToggleSuspended()
    {
        if (Disposed || Reloading) return;
        var suspended = !SuspendItem.Checked;
        Preferences.SetSuspended(suspended);
        SuspendItem.Checked = suspended;
        foreach (var session in Sessions)
        {
            session.Monitor.Control.SetPaused(suspended || !session.EnabledItem.Checked);
            UpdateMaintenance(session);
        }
    }

    private static void RefreshStatus(Session session)
    {
        session.SetIcon(session.Icons.Get(session.State.Status));
        // A null status, before the first result, is shown as "pending".
        var status = session.State.Status?.ToString().ToLowerInvariant() ?? "pending";
        session.Tray.Text = Tooltip($"{session.Settings.Id}: {status} — {session.State.Detail}");
        session.MenuItem.ToolTipText = $"{status}: {session.State.Detail}";
        session.TestFailureItem.Enabled = session.State.Status != TargetStatus.Error;
        // Check now remains disabled while a manual check is still running.
        session.CheckItem.Enabled = session.ManualCheck.IsCompleted && session.State.Status != TargetStatus.Error;
    }

    /// <summary>
    /// Only OperationCanceledException is swallowed here. The workers catch their other errors
    /// themselves before the sessions are disposed.
    /// </summary>
    private async Task StopMonitoringAsync()
    {
        await Cancellation.CancelAsync();
        try
        {
            await Task.WhenAll(Workers.Concat(Sessions.Select(session => session.ManualCheck)));
        }
        catch (OperationCanceledException)
        {
        }
        foreach (var session in Sessions)
        {
            Notifications.Clear(session.Settings.Id);
            session.Dispose();
        }
        Sessions.Clear();
        TargetsSeparator.Available = false;
        Workers = [];
        Cancellation.Dispose();
        // The fresh source lets the next reload start uncancelled workers, and the
        // Cancellation.IsCancellationRequested checks stay false for them.
        Cancellation = new();
    }

    /// <summary>
    /// Disposed is set and the icons are hidden before the wait, so queued callbacks and a running
    /// reload stop touching the UI. Teardown then waits for Lifecycle.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Disposed) return;
        Disposed = true;
        AlertTimer.Stop();
        Menu.Enabled = false;
        AppIcon.Visible = false;
        foreach (var session in Sessions) session.Tray.Visible = false;
        await Lifecycle.WaitAsync();
        try
        {
            await StopMonitoringAsync();
            // Disposes the new source that StopMonitoringAsync has just created.
            Cancellation.Dispose();
            AppIcon.Dispose();
            DefaultIcons.Dispose();
            Menu.Dispose();
        }
        finally
        {
            Lifecycle.Release();
        }
    }

    private static void RunUiAction(Action action)
    {
        try { action(); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            MessageBox.Show(exception.Message, "ProjectOnline", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Longer text is cut to 124 characters plus "...": a 200-character string becomes 127
    /// characters, and 127 characters pass through unchanged.
    /// </summary>
    private static string Tooltip(string value) => value.Length > 127 ? value[..124] + "..." : value;

    /// <summary>
    /// Owns everything for one target: its monitor, icon set, tray icon and submenu. Dispose
    /// releases all of them and removes the submenu from the shared menu.
    /// </summary>
    private sealed class Session : IDisposable
    {
        public TargetSettings Settings { get; }
        public TargetMonitor Monitor { get; }
        public TargetState State { get; }
        public TrayIcons Icons { get; set; }
        public NotifyIcon Tray { get; }
        public ToolStripMenuItem MenuItem { get; }
        public ToolStripMenuItem EnabledItem { get; }
        public ToolStripMenuItem CheckItem { get; }
        public ToolStripItem TestFailureItem { get; }
        public Task ManualCheck { get; set; } = Task.CompletedTask;
        /// <summary>
        /// Monitor is created before the try. If a later step throws, whatever was already created
        /// is disposed and the exception is rethrown.
        /// </summary>
        public Session(TargetSettings settings, ContextMenuStrip menu, Action<TrayIcons> testFailure, Action<Session> toggleEnabled, Action<Session> forceCheck, bool enabled, TimeProvider clock)
        {
            Settings = settings;
            Monitor = new TargetMonitor(settings, clock);
            try
            {
                Icons = new TrayIcons();
                State = new TargetState(settings.Check);
                // Ampersands are doubled so that WinForms shows them literally and does not treat
                // them as mnemonic markers.
                MenuItem = new ToolStripMenuItem(settings.Id.Replace("&", "&&"));
                EnabledItem = new ToolStripMenuItem("Enabled") { Checked = enabled };
                EnabledItem.Click += (_, _) => RunUiAction(() => toggleEnabled(this));
                MenuItem.DropDownItems.Add(EnabledItem);
                CheckItem = new ToolStripMenuItem("Check now");
                CheckItem.Click += (_, _) => RunUiAction(() => forceCheck(this));
                MenuItem.DropDownItems.Add(CheckItem);
                TestFailureItem = MenuItem.DropDownItems.Add("Test failure action", null, (_, _) =>
                {
                    if (State.Status != TargetStatus.Error) testFailure(Icons);
                });
                // The tray icon starts hidden and shares the main context menu; ReloadAsync makes
                // it visible according to ShowIcon.
                Tray = new() { Text = Tooltip(settings.Id + ": waiting for first check"), ContextMenuStrip = menu };
                SetIcon(Icons.Get(null));
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                Tray?.Dispose();
                MenuItem?.Image?.Dispose();
                MenuItem?.Dispose();
                Icons?.Dispose();
                Monitor.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Does nothing when the same icon instance is already set. Otherwise the icon is converted
        /// to a bitmap for the menu item, and the previous menu image is disposed.
        /// </summary>
        public void SetIcon(Icon icon)
        {
            if (ReferenceEquals(Tray.Icon, icon)) return;
            var bitmap = icon.ToBitmap();
            try
            {
                Tray.Icon = icon;
                var previous = MenuItem.Image;
                MenuItem.Image = bitmap;
                previous?.Dispose();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
            {
                // The new bitmap is disposed only if assigning it fails; after a successful
                // assignment the menu item owns it.
                bitmap.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            Tray.Visible = false;
            Tray.Dispose();
            // The submenu is removed from the shared menu so that the next reload inserts its new
            // items without duplicates.
            MenuItem.Owner?.Items.Remove(MenuItem);
            MenuItem.Image?.Dispose();
            MenuItem.Dispose();
            Icons.Dispose();
            Monitor.Dispose();
        }
    }
}
