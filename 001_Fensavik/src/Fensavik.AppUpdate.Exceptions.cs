namespace Fensavik;

/// <summary>
/// Startup cleanup result.
/// </summary>
/// <remarks>
/// Creates a startup cleanup result.
/// </remarks>
public sealed record StartupCleanupReport(int RemovedJobs, int DeferredJobs);
