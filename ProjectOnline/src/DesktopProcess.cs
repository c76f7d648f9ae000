using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ProjectOnline;

/// <summary>
/// Starts processes as the signed-in user sees them: unelevated through the desktop shell, or files in their editor.
/// </summary>
internal static class DesktopProcess
{
    // Elevated by UAC (TokenElevationTypeFull), so the desktop runs unelevated. Without UAC every process of an
    // administrator is in the Administrators role, also Explorer, and restarting through it would repeat forever.
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
            && GetTokenInformation(identity.Token, 18, out int type, sizeof(int), out _) && type == 2;
    }

    [DllImport("advapi32.dll")]
    private static extern bool GetTokenInformation(IntPtr token, int informationClass, out int information, int length, out int returnLength);

    public static void StartUnelevated(string executable, CommandLineOptions options)
    {
        // Explorer runs unelevated: ask its desktop window (ShellWindows.FindWindowSW with CSIDL_DESKTOP, SWC_DESKTOP and
        // SWFO_NEEDDISPATCH) for IShellDispatch2 and let Explorer start the program.
        dynamic windows = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"), true)!)!;
        dynamic desktop = windows.FindWindowSW(0, null, 8, out int _, 1);
        desktop.Document.Application.ShellExecute(executable, string.Join(" ", options.ToArguments()), Path.GetDirectoryName(executable), "open", 1);
    }

    public static void OpenTextFile(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception)
        {
            Process.Start("notepad.exe", [path]).Dispose();
        }
    }
}
