using System.Collections.Generic;
using WowLauncher.Services.Platform;
using WowLauncher.Services.Preflight;

namespace WowLauncher.Services;

/// <summary>
/// Gathers the live environment facts and evaluates the self-update swap preflight.
/// </summary>
public sealed class InstallEnvironmentGate : IInstallEnvironmentGate
{
    public IReadOnlyList<PreflightFinding> EvaluateSelfUpdateSwap(string launcherBaseDir, string targetDir)
    {
        // Sandbox, staging free space and configured Wine are fixed to false or 0 here instead of
        // probed, so the preflight judges them on those constants.
        var facts = new InstallEnvironmentFacts(
            Os: InstallEnvironmentProbes.CurrentOs(),
            LauncherBaseDir: launcherBaseDir,
            TargetDir: targetDir,
            SandboxActive: false,
            Env: InstallEnvironmentProbes.CollectEnvironmentVars(),
            MacOsQuarantined: InstallEnvironmentProbes.HasQuarantineAttribute(
                InstallEnvironmentProbes.ResolveMacBundleRoot(launcherBaseDir)),
            TargetWritable: InstallEnvironmentProbes.ProbeWritable(targetDir),
            TargetStagingFreeBytes: 0,
            ConfiguredWinePresent: false);

        return InstallEnvironmentPreflight.EvaluateSelfUpdateSwap(facts);
    }
}
