namespace Fensavik;

internal static class InstallationPermissions
{
  /// <summary>Renaming a directory needs write access to its parent, so probe it with a file created and deleted there.</summary>
  public static void CheckRenameAccess(string directory)
  {
    var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)))!;
    try
    {
      // CreateNew with a random name never touches an existing file, and DeleteOnClose removes the
      // probe.
      using var _ = new FileStream(
        Path.Combine(parent, ".fensavik-" + Guid.NewGuid().ToString("N")),
        FileMode.CreateNew,
        FileAccess.Write,
        FileShare.None,
        1,
        FileOptions.DeleteOnClose);
    }
    catch (Exception error) when (error is UnauthorizedAccessException or IOException)
    {
      // IOException counts as no access too, for example on a read-only volume.
      throw new UnauthorizedAccessException("This process cannot rename the installation directory " + directory + ".", error);
    }
  }
}
