using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace ProjectOnline;

/// <summary>
/// First-run installation: user configuration and registration, and the optional copy to Program Files.
/// </summary>
internal static class Installation
{
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ProjectOnline");

    public static bool IsRequired(bool installed, bool pending, bool install) => install || !installed || pending;

    public static void CopyFiles(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    public static async Task WaitForPreviousProcessAsync(int? processId)
    {
        if (processId is not { } id)
            return;
        Process process;
        try
        {
            process = Process.GetProcessById(id);
        }
        catch (ArgumentException)
        {
            return;
        }
        using (process)
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"The previous ProjectOnline process {id} did not exit.");
            }
        }
    }

    /// <returns>Whether this process should exit because the copy in <see cref="DefaultDirectory"/> takes over.</returns>
    public static async Task<bool> RunAsync(bool install)
    {
        var (installed, pending) = ApplicationStorage.ReadInstallationState();
        if (!IsRequired(installed, pending, install))
        {
            ApplicationStorage.PrepareConfiguration(false);
            return false;
        }

        ApplicationStorage.PrepareConfiguration(true);
        string executable = ApplicationStorage.ExecutablePath;
        if (!string.Equals(Path.GetDirectoryName(executable), DefaultDirectory, StringComparison.OrdinalIgnoreCase)
            && MessageBox.Show(
                $"Copy ProjectOnline to {DefaultDirectory}?\n\nThis needs administrator permission. Select No to run it from {Path.GetDirectoryName(executable)}.",
                "ProjectOnline installation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ApplicationStorage.MarkInstallationPending();
            int? exitCode = null;
            try
            {
                using var copy = Process.Start(new ProcessStartInfo(executable, "--install-files") { UseShellExecute = true, Verb = "runas" })!;
                await copy.WaitForExitAsync();
                exitCode = copy.ExitCode;
            }
            catch (Win32Exception)
            {
                // Elevation was declined or could not start: keep running from here.
            }
            if (exitCode == 0)
            {
                Process.Start(new ProcessStartInfo(Path.Combine(DefaultDirectory, Path.GetFileName(executable)), $"--wait-for-exit {Environment.ProcessId}")
                {
                    WorkingDirectory = DefaultDirectory
                })!.Dispose();
                return true;
            }
            if (exitCode != null)
            {
                // The copy failed; it stays pending and is offered again on the next launch.
                ApplicationStorage.SetStartup(true, executable);
                return false;
            }
        }

        ApplicationStorage.CompleteInstallation(executable);
        ApplicationStorage.SetStartup(true, executable);
        return false;
    }
}
