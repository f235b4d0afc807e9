namespace WowLauncher.Services;

/// <summary>A verify run: how many files were checked, and those missing or differing from the manifest.</summary>
public sealed record VerifyReport(int Checked, IReadOnlyList<ManifestFile> Wrong);
