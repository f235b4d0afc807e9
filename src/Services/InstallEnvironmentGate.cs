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
        // Configured Wine is fixed to false here instead of probed, so the preflight judges it on
        // that constant.
        var facts = new InstallEnvironmentFacts(
            Os: InstallEnvironmentProbes.CurrentOs(),
            LauncherBaseDir: launcherBaseDir,
            TargetDir: targetDir,
            SandboxActive: InstallEnvironmentProbes.ProbeSandbox(),
            Env: InstallEnvironmentProbes.CollectEnvironmentVars(),
            MacOsQuarantined: InstallEnvironmentProbes.HasQuarantineAttribute(
                InstallEnvironmentProbes.ResolveMacBundleRoot(launcherBaseDir)),
            TargetWritable: InstallEnvironmentProbes.ProbeWritable(targetDir),
            TargetStagingFreeBytes: InstallEnvironmentProbes.ProbeFreeBytes(targetDir),
            ConfiguredWinePresent: false);

        return InstallEnvironmentPreflight.EvaluateSelfUpdateSwap(facts);
    }
}
