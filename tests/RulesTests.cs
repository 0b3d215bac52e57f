/*
 * Tests the static language table, the settings helpers and the process guard through their public
 * members only. Each test puts back the static or environment state it changes in a finally block,
 * so later tests start from English, the real data folder and no extra process.
 */
using System.Diagnostics;
using Xunit;

namespace TelreMex.Tests;

public sealed class LangTests
{
    [Fact]
    public void UnknownCodesFallBackToEnglishAndUnknownKeysShowThemselves()
    {
        // The three Use calls below are expected to raise Changed three times in all.
        var changed = 0;
        Action count = () => changed++;
        Lang.Changed += count;
        try
        {
            Lang.Use("en");
            var english = Lang.T("btn.play");
            Lang.Use("uk");
            Assert.Equal("uk", Lang.Code);
            Assert.NotEqual(english, Lang.T("btn.play"));
            // Upper-case "EN" is expected to map to the lower-case code "en".
            Lang.Use("EN");
            Assert.Equal("en", Lang.Code);
            Assert.Equal(english, Lang.T("btn.play"));
            // A missing key comes back as the key text itself.
            Assert.Equal("no.such.key", Lang.T("no.such.key"));
            Assert.Equal(3, changed);
        }
        finally
        {
            Lang.Changed -= count;
            Lang.Use("en");
        }
    }
}

public sealed class SettingsTests
{
    [Fact]
    public void DefaultFolderUsesTheAliasOrTheKey()
    {
        Assert.EndsWith(Path.Combine("Games", "MELTARO-Essence"), Settings.DefaultPath("ess"));
        Assert.EndsWith(Path.Combine("Games", "MELTARO-x"), Settings.DefaultPath("x"));
    }

    [Fact]
    public void FolderLooksLikeGameOnlyWithSystemL2Exe()
    {
        var folder = Directory.CreateTempSubdirectory("telremex-").FullName;
        try
        {
            Assert.False(Settings.LooksLikeGame(folder));
            // A blank path is expected to be rejected, not to throw.
            Assert.False(Settings.LooksLikeGame(" "));
            // Only system/l2.exe, even an empty one, is expected to make the folder count as a
            // game.
            Directory.CreateDirectory(Path.Combine(folder, "system"));
            File.WriteAllText(Path.Combine(folder, "system", "l2.exe"), "");
            Assert.True(Settings.LooksLikeGame(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SavedStateLoadsBackAndABrokenFileGivesDefaults()
    {
        // LocalApplicationData follows XDG_DATA_HOME here, so the file lands in a folder of the test's own.
        var home = Directory.CreateTempSubdirectory("telremex-").FullName;
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var settings = new Settings { Language = "pl" };
            settings.For("hf").InstalledVersion = "2";
            settings.Save();
            Assert.True(File.Exists(Path.Combine(home, "MELTARO", "launcher.json")));

            var loaded = Settings.Load();
            Assert.Equal("pl", loaded.Language);
            Assert.Equal("2", loaded.For("hf").InstalledVersion);

            // A file holding JSON null is expected to load as fresh defaults with no per-server
            // entries.
            File.WriteAllText(Path.Combine(home, "MELTARO", "launcher.json"), "null");
            Assert.Empty(Settings.Load().Servers);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(home, true);
        }
    }
}

public sealed class GuardTests
{
    [Fact]
    public void WatchingALiveGameTurnsGameRunningOn()
    {
        // Needs a "sleep" program on the path; it lives for 30 seconds, long enough for the
        // checks, and is killed in finally.
        using var game = Process.Start("sleep", "30");
        try
        {
            // GameRunning must start false, so no earlier test may leave a watched process behind.
            Assert.False(Guard.GameRunning);
            Guard.Watch(game, Path.GetTempPath());
            Assert.True(Guard.GameRunning);
        }
        finally
        {
            game.Kill();
        }
    }
}
