using Microsoft.Win32;

namespace ProjectOnline;

/// <summary>
/// Keeps the Suspend switch and each target's Enabled switch under HKEY_CURRENT_USER\registryPath.
/// </summary>
internal sealed class MonitoringPreferences(string registryPath)
{
    private readonly string TargetsPath = registryPath + @"\Targets";

    public bool IsSuspended()
    {
        using var key = Registry.CurrentUser.OpenSubKey(registryPath);
        return key?.GetValue("Suspended") is 1;
    }

    public void SetSuspended(bool suspended)
    {
        using var key = Registry.CurrentUser.CreateSubKey(registryPath);
        key.SetValue("Suspended", suspended ? 1 : 0, RegistryValueKind.DWord);
    }

    public bool IsTargetEnabled(string id)
    {
        using var key = Registry.CurrentUser.OpenSubKey(TargetsPath);
        return key?.GetValue(id) is not 0;
    }

    public void SetTargetEnabled(string id, bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(TargetsPath);
        key.SetValue(id, enabled ? 1 : 0, RegistryValueKind.DWord);
    }
}
