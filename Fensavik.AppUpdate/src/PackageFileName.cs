/*
 * Builds the exact package file name of a release and rejects identities whose parts are out of
 * range.
 */
namespace Fensavik;

internal static class PackageFileName
{
  public static string Create(PackageMetadata metadata) =>
    Create(new PackageIdentity(metadata.ApplicationId, metadata.ReleaseVersion, metadata.Target));

  /// <summary>Return the release's exact file name, `{ApplicationId}_{ReleaseVersion}[_{Target}].zip`.</summary>
  public static string Create(PackageIdentity identity)
  {
    if (!IsName(identity.ApplicationId, c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-'))
      throw new ArgumentException("The application id must be 1-64 ASCII letters, digits, '.' or '-'.");
    // Called only to validate: an invalid version throws FormatException and the parsed value is
    // dropped.
    ReleaseVersion.Parse(identity.ReleaseVersion);
    if (identity.Target is not null && !IsName(identity.Target, c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-'))
      throw new ArgumentException("The target must be 1-64 lowercase ASCII letters, digits or '-'.");
    // No part may contain '_', so the separators stay unambiguous; app-1.2, 1.2.0 and linux-x64
    // give app-1.2_1.2.0_linux-x64.zip.
    return identity.ApplicationId + "_" + identity.ReleaseVersion + (identity.Target is null ? "" : "_" + identity.Target) + ".zip";
  }

  private static bool IsName(string value, Func<char, bool> allowed) => value.Length is >= 1 and <= 64 && value.All(allowed);
}
