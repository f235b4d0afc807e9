namespace WowLauncher.Services;

/// <summary>Limits for a launcher update download. No download is made yet, so none are set.</summary>
public sealed record TransferLimits;
