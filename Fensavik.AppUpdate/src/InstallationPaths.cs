using System.Text.Json;

namespace Fensavik;

/// <summary>
/// The paths of one managed installation directory and of its private state directory, which lies beside it in the
/// same parent so stage and backup renames stay on one volume.
/// </summary>
internal sealed class InstallationPaths(string installDirectory)
{
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Trimmed so the parent and name come out right: "/opt/app/" gives parent "/opt" and name "app".
  /// </summary>
  public string DirectoryPath { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
  /// <summary>
  /// For "/opt/app" the state directory is "/opt/.app.fensavik".
  /// </summary>
  public string StateDirectory => Path.Combine(
    Path.GetDirectoryName(DirectoryPath) ?? throw new ArgumentException("A root directory cannot be an installation directory."),
    "." + Path.GetFileName(DirectoryPath) + ".fensavik");
  public string JournalPath => Path.Combine(StateDirectory, "transaction.json");
  public string StatePath => Path.Combine(StateDirectory, "installed.json");
  public string ResultPath => Path.Combine(StateDirectory, "result.json");

  public string Stage(string id) => Path.Combine(StateDirectory, "stage-" + id);

  public string Backup(string id) => Path.Combine(StateDirectory, "backup-" + id);

  /// <summary>Take the exclusive lock that serializes every mutation of this installation.</summary>
  public InstallationLock AcquireLock()
  {
    Directory.CreateDirectory(StateDirectory);
    // FileShare.None makes a second acquisition, in any process, fail at once with IOException
    // rather than wait.
    return new(new FileStream(Path.Combine(StateDirectory, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
  }

  /// <summary>
  /// A missing file reads as null.
  /// </summary>
  public static T? Read<T>(string path) where T : class =>
    File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json) : null;

  /// <summary>Replace <paramref name="path"/> atomically through a flushed temporary file named as the scripts name it.</summary>
  public static void Write<T>(string path, T value)
  {
    // "transaction.json" uses "transaction.tmp", so targets sharing a name stem in one directory
    // share a temporary file.
    var temporary = Path.ChangeExtension(path, ".tmp");
    using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
    {
      JsonSerializer.Serialize(stream, value, Json);
      // Flushed to disk before the rename so a crash never exposes a partly written file under the
      // real name.
      stream.Flush(true);
    }
    File.Move(temporary, path, true);
  }

  public static bool IsWithin(string path, string directory)
  {
    var relative = Path.GetRelativePath(Path.GetFullPath(directory), Path.GetFullPath(path));
    // "." is the directory itself; a rooted result means another volume, which is outside.
    return relative == "." || relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
      && !Path.IsPathRooted(relative);
  }

  /// <summary>Refuse a path that is not fully qualified and normalized, or that is a link or reparse point.</summary>
  public static void CheckPath(string path)
  {
    // The equality rejects paths with segments such as "." or "..", which GetFullPath would
    // rewrite.
    if (!Path.IsPathFullyQualified(path) || Path.GetFullPath(path) != path)
      throw new IOException("The path is not fully qualified: " + path);
    // A missing path is checked as a FileInfo that does not exist, which never counts as a link.
    if (IsLink(Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path)))
      throw new IOException("Links and reparse points are not allowed: " + path);
  }

  /// <summary>Refuse a directory tree holding a link or reparse point anywhere.</summary>
  public static void CheckTree(string directory)
  {
    CheckPath(directory);
    foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", new EnumerationOptions
             {
               RecurseSubdirectories = true,
               AttributesToSkip = 0
             }))
    {
      if (IsLink(entry)) throw new IOException("Links and reparse points are not allowed: " + entry.FullName);
    }
  }

  public static void DeleteTree(string path)
  {
    // A missing directory is a no-op.
    if (Directory.Exists(path)) Directory.Delete(path, true);
  }

  private static bool IsLink(FileSystemInfo info) =>
    info.LinkTarget is not null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
}

/// <summary>An exclusive OS lock on the installation's lock file, released on dispose.</summary>
internal sealed class InstallationLock(FileStream stream) : IDisposable
{
  public void Dispose() => stream.Dispose();
}
