using WowLauncher.Services.Platform;

namespace WowLauncher.Services.Preflight;

public enum PreflightSeverity
{
    Warning,
    Error,
}

/// <summary>The rules a launcher self-update swap is judged by.</summary>
public static class InstallEnvironmentPreflight
{
    /// <summary>A folder the launcher cannot write, or a quarantined macOS bundle, each gives a finding.</summary>
    public static IReadOnlyList<PreflightFinding> EvaluateSelfUpdateSwap(InstallEnvironmentFacts facts)
    {
        var findings = new List<PreflightFinding>();
        if (!facts.TargetWritable)
            findings.Add(new PreflightFinding(PreflightSeverity.Error, "target-not-writable", "Preflight_TargetNotWritable", [facts.TargetDir]));
        if (facts.MacOsQuarantined)
            findings.Add(new PreflightFinding(PreflightSeverity.Warning, "macos-quarantined", "Preflight_MacOsQuarantined"));
        return findings;
    }
}
