namespace Fensavik;

/// <summary>
/// Startup cleanup result.
/// </summary>
/// <remarks>
/// Creates a startup cleanup result.
/// </remarks>
public sealed record StartupCleanupReport(int RemovedJobs, int DeferredJobs);

/// <summary>
/// An update package failed verification or does not match its signed listing.
/// </summary>
public sealed class InvalidUpdatePackageException(string message, Exception innerException) : Exception(message, innerException);
