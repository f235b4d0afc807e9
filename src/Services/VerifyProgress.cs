/*
 * Immutable record holding a checked count, a total count and a current path.
 */
namespace WowLauncher.Services;

public sealed record VerifyProgress(int Checked, int Total, string CurrentPath);
