using System.Runtime.InteropServices;

namespace Fensavik;

/// <summary>
/// Any system other than Windows and macOS is named linux; X64 becomes x64.
/// </summary>
public static class RuntimeTarget
{
  /// <summary>The runtime identifier of this machine, such as win-x64, linux-x64 or osx-arm64.</summary>
  public static string Current { get; } =
    (OperatingSystem.IsWindows() ? "win-" : OperatingSystem.IsMacOS() ? "osx-" : "linux-")
    + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
}
