/*
 * Parses version text into three numeric core identifiers and a list of prerelease identifiers,
 * and orders two versions by comparing the cores numerically, then the prerelease identifiers one
 * by one.
 */
namespace Fensavik;

/// <summary>A SemVer 2.0 version ordered by SemVer precedence; build metadata is ignored.</summary>
public sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
  private readonly string[] Core;
  private readonly string[] Prerelease;
  public bool IsPrerelease => Prerelease.Length > 0;

  private ReleaseVersion(string[] core, string[] prerelease)
  {
    Core = core;
    Prerelease = prerelease;
  }

  public static ReleaseVersion Parse(string text)
  {
    ArgumentNullException.ThrowIfNull(text);
    var plus = text.IndexOf('+');
    var main = plus < 0 ? text : text[..plus];
    // Build metadata after '+' is only validated, so 1.0.0+a and 1.0.0+b parse to equal versions.
    if (plus >= 0) Identifiers(text[(plus + 1)..], false, text);
    var dash = main.IndexOf('-');
    var core = Identifiers(dash < 0 ? main : main[..dash], true, text);
    if (core.Length != 3 || !core.All(IsNumeric)) throw new FormatException("Invalid release version: " + text);
    return new(core, dash < 0 ? [] : Identifiers(main[(dash + 1)..], true, text));
  }

  public int CompareTo(ReleaseVersion? other)
  {
    if (other is null) return 1;
    for (var i = 0; i < 3; i++)
      if (CompareNumbers(Core[i], other.Core[i]) is var order and not 0) return order;
    // When at least one side has no prerelease part, the side without it ranks higher: 1.0.0
    // against 1.0.0-alpha returns 1, and two plain versions return 0.
    if (!IsPrerelease || !other.IsPrerelease) return other.Prerelease.Length.CompareTo(Prerelease.Length);
    for (var i = 0; i < Math.Min(Prerelease.Length, other.Prerelease.Length); i++)
    {
      string left = Prerelease[i], right = other.Prerelease[i];
      bool leftNumeric = IsNumeric(left), rightNumeric = IsNumeric(right);
      // Numeric identifiers rank below alphanumeric ones, so alpha.1 precedes alpha.beta; if all
      // shared identifiers tie, the shorter list ranks lower.
      var order = leftNumeric && rightNumeric ? CompareNumbers(left, right)
        : leftNumeric != rightNumeric ? (leftNumeric ? -1 : 1)
        : string.CompareOrdinal(left, right);
      if (order != 0) return order;
    }
    return Prerelease.Length.CompareTo(other.Prerelease.Length);
  }

  private static string[] Identifiers(string part, bool numericWithoutLeadingZero, string text)
  {
    var identifiers = part.Split('.');
    // Leading zeros are refused only in the core and prerelease, where CompareNumbers relies on
    // their absence.
    if (identifiers.Any(value => value.Length == 0 || !value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
                                 || numericWithoutLeadingZero && IsNumeric(value) && value.Length > 1 && value[0] == '0'))
      throw new FormatException("Invalid release version: " + text);
    return identifiers;
  }

  private static bool IsNumeric(string value) => value.All(char.IsAsciiDigit);

  // Numeric identifiers have no leading zeros, so a longer one is larger and equal lengths compare by digits.
  private static int CompareNumbers(string left, string right) =>
    left.Length != right.Length ? left.Length.CompareTo(right.Length) : string.CompareOrdinal(left, right);
}
