/*
 * Holds a single init-only flag, AllowElevation, which defaults to false.
 */
namespace Fensavik;

public sealed record StartupCleanupOptions
{
  public bool AllowElevation { get; init; }
}
