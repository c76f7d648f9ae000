/*
 * Keeps per-user storage and HKCU registry state: the roaming data directory, config file,
 * installation markers, Run-key startup entry and log file. Installation moves from
 * InstallationPending to Installed through MarkInstallationPending and CompleteInstallation.
 * ResetInstallation removes the Run entry and the whole application key but keeps files. The
 * config is created once from a template, and a baseline copy is kept beside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ProjectOnline;

internal static class ApplicationStorage
{
    /// <summary>
    /// Serializes log appends between threads of this process only.
    /// </summary>
    private static readonly object LogLock = new();

    internal const string RegistryPath = @"Software\Fensavik\ProjectOnline";
    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProjectOnline");

    public static string ConfigPath { get; } = Path.Combine(DataDirectory, "ProjectOnline.conf");

    public static string ExecutablePath
        => Environment.ProcessPath ?? throw new InvalidOperationException("Cannot locate executable.");

    /// <summary>
    /// The Run value is the quoted current executable path, so paths containing spaces stay one
    /// argument.
    /// </summary>
    private static string StartupCommand { get => StartupCommandFor(ExecutablePath); }

    /// <summary>
    /// Each flag is true only when its value reads back as the integer 1. A missing key or value
    /// gives false.
    /// </summary>
    public static (bool Installed, bool Pending) ReadInstallationState()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        bool installed = key?.GetValue("Installed") is 1;
        bool pending = key?.GetValue("InstallationPending") is 1;
        return (installed, pending);
    }

    /// <summary>
    /// An existing config file is never overwritten, so user edits survive every later start.
    /// </summary>
    public static void PrepareConfiguration(bool installing)
    {
        Directory.CreateDirectory(DataDirectory);

        if (File.Exists(ConfigPath))
        {
            return;
        }

        // Installation uses the distributed file; otherwise, the previous baseline is reused.
        using var stream = Assembly.GetExecutingAssembly()
                                    .GetManifestResourceStream("ProjectOnline.ProjectOnline.conf")!;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        byte[] embeddedTemplate = ms.ToArray();
        string baselinePath = Path.Combine(DataDirectory, "ProjectOnline.default.conf");
        string localTemplatePath = Path.Combine(AppContext.BaseDirectory, "ProjectOnline.conf");
        // Template choice: when not installing and a baseline exists, the baseline is used.
        // Otherwise a ProjectOnline.conf beside the executable is used, and failing that, the
        // embedded resource. An install therefore never reuses an old baseline.
        byte[] template = !installing && File.Exists(baselinePath)
            ? File.ReadAllBytes(baselinePath)
            : File.Exists(localTemplatePath)
                ? File.ReadAllBytes(localTemplatePath)
                : embeddedTemplate;

        CreateConfiguration(ConfigPath, baselinePath, template);
    }

    /// <summary>
    /// The early return covers the common case. CreateNew still throws IOException if another run
    /// creates the file between the check and the open.
    /// </summary>
    internal static void CreateConfiguration(string configPath, string baselinePath, byte[] template)
    {
        if (File.Exists(configPath))
            return;

        // Create-new closes the race between concurrent first runs.
        using (var destination = new FileStream(configPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            destination.Write(template);
        // The baseline is written only after the config was created, and each time it replaces any
        // existing baseline.
        File.WriteAllBytes(baselinePath, template);
    }

    public static void MarkInstallationPending()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue("InstallationPending", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Installed is set before InstallationPending is deleted. The version falls back to "0.1.0"
    /// when the assembly has none.
    /// </summary>
    public static void CompleteInstallation(string executablePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue("DataDirectory", DataDirectory);
        key.SetValue("ExecutablePath", executablePath);
        key.SetValue("Version", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.1.0");
        key.SetValue("Installed", 1, RegistryValueKind.DWord);
        key.DeleteValue("InstallationPending", throwOnMissingValue: false);
    }

    public static void ResetInstallation()
    {
        using (var key = Registry.CurrentUser.OpenSubKey(RunPath, writable: true))
            key?.DeleteValue("ProjectOnline", throwOnMissingValue: false);
        // Preserve local user data; uninstall removes only registry startup and installation markers.
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// A Run entry pointing to a different path counts as disabled. The comparison ignores case, as
    /// Windows paths do.
    /// </summary>
    public static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunPath);
        return string.Equals(key?.GetValue("ProjectOnline") as string, StartupCommand, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disabling removes the entry if it exists. Enabling writes the quoted path of the given
    /// executable, or of this one.
    /// </summary>
    public static void SetStartup(bool enabled, string? executablePath = null)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunPath);
        if (enabled)
            key.SetValue("ProjectOnline", StartupCommandFor(executablePath ?? ExecutablePath));
        else
            key.DeleteValue("ProjectOnline", throwOnMissingValue: false);
    }

    internal static string StartupCommandFor(string executablePath) => $"\"{executablePath}\"";

    public static void OpenConfiguration() => DesktopProcess.OpenTextFile(ConfigPath);

    /// <summary>
    /// Opened through the shell, which shows the folder in the default file browser.
    /// </summary>
    public static void OpenDataDirectory()
        => Process.Start(new ProcessStartInfo(DataDirectory) { UseShellExecute = true });

    /// <summary>
    /// Appends one line with a round-trip ("O") timestamp and recreates the directory if needed.
    /// All failures except OutOfMemory and StackOverflow are ignored, so logging never throws to
    /// callers.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(Path.Combine(DataDirectory, "ProjectOnline.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException and not StackOverflowException)
        {
        }
    }
}
