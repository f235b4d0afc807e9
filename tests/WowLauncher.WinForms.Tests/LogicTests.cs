/*
 * Tests the launcher's logic without the portal or a form: parsing and toggling patches,
 * classifying game folders, writing and reading realmlist, and comparing versions. Each test
 * builds its own files in a TempDir, which is deleted afterwards.
 */
namespace WowLauncher.Tests;

public class PatchTests
{
    [Fact]
    public void Parse_reads_name_credit_files_and_skips_comments_blanks_and_fileless_lines()
    {
        // Traced: the '#' line and the blank line are skipped, CRLF and LF both end lines, the
        // empty credit in "Clear water" reads as null, and "Broken | x |" has no files, so it is
        // dropped.
        var list = Patch.Parse("# optional patches\r\n\r\nHD characters | Someone | patch-Z.MPQ, patch-Y.MPQ\nClear water |  | patch-W.MPQ\nBroken | x |\n");
        Assert.Equal(new[] { "HD characters", "Clear water" }, list.Select(p => p.Name));
        Assert.Equal("Someone", list[0].Credit);
        Assert.Null(list[1].Credit);
        Assert.Equal(new[] { "patch-Z.MPQ", "patch-Y.MPQ" }, list[0].Files);
    }

    [Fact]
    public void Enable_and_disable_move_the_files_between_Data_and_Data_Patches()
    {
        using var dir = new TempDir();
        var p = new Patch { Name = "HD", Files = { "patch-Z.MPQ", "patch-Y.MPQ" } };
        Assert.Equal(Patch.State.NotInstalled, Patch.StateOf(p, dir.Path));
        // A download lands disabled.
        foreach (var f in p.Files) dir.Put("Data/Patches/" + f);
        Assert.Equal(Path.Combine(dir.Path, "Data", "Patches", "patch-Z.MPQ"), Patch.DownloadTarget(dir.Path, "patch-Z.MPQ"));
        Assert.Equal(Patch.State.Disabled, Patch.StateOf(p, dir.Path));

        // Enable moves every file into Data and leaves none behind in Data/Patches.
        Patch.Enable(p, dir.Path);
        Assert.Equal(Patch.State.Enabled, Patch.StateOf(p, dir.Path));
        Assert.True(File.Exists(Path.Combine(dir.Path, "Data", "patch-Y.MPQ")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "Data", "Patches", "patch-Y.MPQ")));

        Patch.Disable(p, dir.Path);
        Assert.Equal(Patch.State.Disabled, Patch.StateOf(p, dir.Path));
        // Moving one file by hand leaves the patch half enabled, which StateOf reports as Partial.
        File.Move(Path.Combine(dir.Path, "Data", "Patches", "patch-Z.MPQ"), Path.Combine(dir.Path, "Data", "patch-Z.MPQ"));
        Assert.Equal(Patch.State.Partial, Patch.StateOf(p, dir.Path));
        // Toggling a half-moved patch settles it: Enable moves the rest.
        Patch.Enable(p, dir.Path);
        Assert.Equal(Patch.State.Enabled, Patch.StateOf(p, dir.Path));
    }
}

public class GameFolderTests
{
    [Fact]
    public void Classify_ignores_the_launchers_own_files()
    {
        using var dir = new TempDir();
        // A null path and a folder that does not exist both count as Missing.
        Assert.Equal(GameFolder.Kind.Missing, GameFolder.Classify(null!));
        Assert.Equal(GameFolder.Kind.Missing, GameFolder.Classify(Path.Combine(dir.Path, "nope")));
        dir.Put("launcher.json");
        dir.Put("WowLauncher.exe");
        // A folder holding only launcher.json and WowLauncher.exe still counts as Empty.
        Assert.Equal(GameFolder.Kind.Empty, GameFolder.Classify(dir.Path));
        dir.Put("notes.txt");
        Assert.Equal(GameFolder.Kind.Occupied, GameFolder.Classify(dir.Path));
        dir.Put("Wow.exe");
        // Wow.exe makes the folder a game folder, even next to unrelated files.
        Assert.Equal(GameFolder.Kind.Game, GameFolder.Classify(dir.Path));
    }

    [Fact]
    public void Realmlist_goes_into_every_locale_or_a_new_enUS_and_reads_back()
    {
        using var fresh = new TempDir();
        var wrote = GameFolder.WriteRealmlist(fresh.Path, "127.0.0.1:3724");
        // With no locale folders present, only Data/enUS/realmlist.wtf is created, and its path is
        // returned.
        Assert.Equal(new[] { Path.Combine(fresh.Path, "Data", "enUS", "realmlist.wtf") }, wrote);
        Assert.Equal("127.0.0.1:3724", GameFolder.CurrentRealmlist(fresh.Path));

        using var game = new TempDir();
        Directory.CreateDirectory(Path.Combine(game.Path, "Data", "deDE"));
        Directory.CreateDirectory(Path.Combine(game.Path, "Data", "frFR"));
        // With deDE and frFR present, exactly those two get a realmlist, and no enUS folder is
        // created.
        Assert.Equal(2, GameFolder.WriteRealmlist(game.Path, "logon.example").Length);
        Assert.False(Directory.Exists(Path.Combine(game.Path, "Data", "enUS")));
        Assert.Equal("logon.example", GameFolder.CurrentRealmlist(game.Path));
    }

    [Fact]
    public void Config_wtf_realm_line_is_found_in_any_case_and_unquoted()
    {
        using var dir = new TempDir();
        Assert.Null(GameFolder.ConfigOverride(dir.Path));
        dir.Put("WTF/Config.wtf", "SET gxWindow \"1\"\nset realmlist \"other.example\"\n");
        // The lower-case "set realmlist" line is matched and its quotes removed; the gxWindow line
        // is ignored.
        Assert.Equal("other.example", GameFolder.ConfigOverride(dir.Path));
    }
}

public class VersionsTests
{
    [Theory]
    [InlineData("1.2", "1.2.0.0", false)]
    [InlineData("", "1.0", false)]
    [InlineData("1.x", "1.0", false)]
    public void IsNewer_pads_missing_parts_and_refuses_blanks_and_junk(string published, string mine, bool newer)
        => Assert.Equal(newer, Versions.IsNewer(published, mine));
}
