namespace WowLauncher.Services;

/// <summary>Bytes received so far out of the total; a total of 0 or less is unknown.</summary>
public sealed record DownloadProgress(long BytesDownloaded, long TotalBytes);
