namespace Fensavik;

/// <summary>
/// PrepareCandidateAsync reports these in order; Ready only on success.
/// </summary>
public enum UpdatePhase { Downloading, Verifying, Extracting, Ready }

public sealed record UpdateProgress(UpdatePhase Phase);
