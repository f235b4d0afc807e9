/*
 * Checks ConfigService against a real file under a temporary root. A load followed by a save must
 * keep JSON the launcher does not map, and a file that fails to parse must yield defaults and be
 * left as it was.
 */
using System.Text.Json.Nodes;
using WowLauncher.Services;
using WowLauncher.Services.Platform;
using Xunit;

namespace WowLauncher.Tests;

public sealed class ConfigServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wl-config-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void RoundTrip_KeepsPropertiesTheLauncherDoesNotKnow()
    {
        var paths = AppPaths.UnderRoot(_root);
        Directory.CreateDirectory(paths.ConfigDir);
        File.WriteAllText(paths.ConfigFilePath,
            """{"LastAccountName":"old","FutureSetting":{"a":1},"CustomServers":[{"Name":"home","Port":3724}]}""");
        var service = new ConfigService(paths);

        var config = service.Load();
        config.LastAccountName = "ann";
        service.Save(config);

        // The save result is asserted first, so that a failed write cannot pass as preserved old
        // content.
        Assert.True(service.LastSaveSucceeded);
        var saved = JsonNode.Parse(File.ReadAllText(paths.ConfigFilePath))!;
        Assert.Equal("ann", (string?)saved["LastAccountName"]);
        Assert.Equal(1, (int?)saved["FutureSetting"]!["a"]);
        Assert.Equal("home", (string?)saved["CustomServers"]![0]!["Name"]);
        Assert.Equal(3724, (int?)saved["CustomServers"]![0]!["Port"]);
    }

    [Fact]
    public void Load_OfABrokenFile_GivesDefaults_AndLeavesTheFile()
    {
        var paths = AppPaths.UnderRoot(_root);
        Directory.CreateDirectory(paths.ConfigDir);
        File.WriteAllText(paths.ConfigFilePath, "{ not json");

        var config = new ConfigService(paths).Load();

        // "WoW.exe" shows Load fell back to defaults. The unchanged raw text proves it did not
        // overwrite the broken file.
        Assert.Equal("WoW.exe", config.WowExecutablePath);
        Assert.Equal("{ not json", File.ReadAllText(paths.ConfigFilePath));
    }
}
