/*
 * Loading a world must announce the plugin in the log, answer the bare siege command and write a
 * settings file that holds every default below.
 */
using System.IO;
using Xunit;

namespace SiegeNights.Tests;

public class LoadTests : WorldTest
{
    [Fact]
    public void LoadingWritesTheDefaultSettingsAndAnswersTheConsole()
    {
        Load();
        Assert.Equal("No siege is active.", Run("siege"));
        Assert.Contains("Siege Nights 0.2.1 loaded", Output.ToString());
        var settings = File.ReadAllText(SettingsFile);
        // The check looks only for substrings, so section headers, comments and the order of
        // entries in the file may change without failing it.
        foreach (var entry in new[] { "Automatic = false", "RewardManualTests = false", "Difficulty = Normal", "Objectives = Preset",
            "MaxWaves = 0", "MaxAlive = 14", "DailyChancePercent = 25", "CooldownDays = 3", "WarningSeconds = 600", "WaveSeconds = 240",
            "RepairSeconds = 35", "MinimumStructures = 6", "RaiderHealthMultiplier = 0.6", "VictoryCoins = 120" })
            Assert.Contains(entry, settings);
    }
}
