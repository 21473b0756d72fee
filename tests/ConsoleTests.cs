/*
 * Checks the replies of the siege console command in a locally hosted world: the refusal before
 * any world, the settlement check, the free test outpost, scheduling with start and test, reload
 * and stop. Replies are compared as exact strings, so any change of wording fails these tests.
 * Some tests also inspect the global keys the commands write, such as the cooldown day and the
 * encoded siege state.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SiegeNights.Tests;

public class ConsoleTests : WorldTest
{
    [Fact]
    public void BeforeAnyWorldTheCommandAsksForOne()
    {
        // The plugin sits on a loader object and a bare Terminal runs the command before any Load.
        // The reply is read from the console's last line.
        var loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<SiegePlugin>();
        var console = new GameObject("Console").AddComponent<Terminal>();
        console.TryRunCommand("siege");
        Assert.Equal("Enter a world first.", console.m_lines.Last());
        Object.Destroy(loader);
    }

    [Fact]
    public void WithoutALocalPlayerTheHostCannotMeasure()
    {
        // Without a local player, check cannot measure anything and there is no siege to report.
        Load(player: false);
        Assert.Equal("Stand at the settlement in a locally hosted world.", Run("siege check"));
        Assert.Equal("No siege is active.", Run("siege status"));
    }

    [Fact]
    public void CheckQualifiesTheOutpostAndAdvisesElsewhere()
    {
        Load();
        // The refusal names the requirements that a fresh world lacks. After Outpost, the same
        // spot qualifies.
        Assert.Equal("Build a workbench, two other base objects (such as a bed and campfire), and 6 walls, floors or roof pieces close together.", Run("siege check"));
        Outpost();
        Assert.Equal("This settlement qualifies for a siege.", Run("siege check"));
    }

    [Fact]
    public void ASettlementNeedsItsStructuresAndThreeBaseObjectsOutdoors()
    {
        Load();
        Outpost();
        // The outpost passes with a minimum of 11 structures and fails with 12, so the check
        // counts exactly 11 of its pieces as structures.
        Settings("Settlement", "MinimumStructures = 12");
        Run("siege reload");
        Assert.StartsWith("Build a workbench", Run("siege check"));
        Settings("Settlement", "MinimumStructures = 11");
        Run("siege reload");
        Assert.Equal("This settlement qualifies for a siege.", Run("siege check"));
        var moved = Object.FindObjectsOfType<Piece>().Select(p => p.transform).Append(Player.m_localPlayer.transform).ToArray();
        // Raising every piece and the player by 4000 makes the same layout fail, so height alone
        // disqualifies it. Everything is moved back before the next step.
        foreach (var t in moved) t.position += Vector3.up * 4000f;
        Engine.Frame(Step);
        Assert.StartsWith("Build a workbench", Run("siege check"));
        foreach (var t in moved) t.position -= Vector3.up * 4000f;
        // Removing the bed leaves too few base objects, and the check fails again.
        ZNetScene.instance.Destroy(Object.FindObjectsOfType<Piece>().First(p => p.name == "bed").gameObject);
        Engine.Frame(Step);
        Assert.StartsWith("Build a workbench", Run("siege check"));
    }

    [Fact]
    public void OutpostBuildsFourteenLevelPiecesAheadWithItsRefusals()
    {
        Load();
        // Before the helper runs, a plain siege outpost is refused for lacking devcommands. The
        // Outpost call below gets past that refusal and reaches the water check.
        Assert.Equal("Enable devcommands in your test world to build a free outpost.", Run("siege outpost"));
        ZoneSystem.instance.m_waterLevel = 32f;
        // A water level of 32 is treated as ground that is not dry, so the outpost is refused.
        Assert.Equal("Look toward an open patch of dry, level ground.", Outpost());
        ZoneSystem.instance.m_waterLevel = 30f;
        Player.m_localPlayer.transform.position += Vector3.up * 5000f;
        // At 5000 up the player does not count as outdoors.
        Assert.Equal("Use siege outpost outdoors on open, level ground.", Run("siege outpost"));
        Player.m_localPlayer.transform.position -= Vector3.up * 5000f;
        Assert.Equal("Test outpost built ahead. Use siege check, then siege test easy.", Run("siege outpost"));
        var pieces = Object.FindObjectsOfType<Piece>();
        // A successful build places exactly 14 pieces, all within 4 of a point 9 ahead of the
        // origin.
        Assert.Equal(14, pieces.Length);
        Assert.All(pieces, p => Assert.InRange(Vector3.Distance(p.transform.position, new Vector3(0, 32, 9)), 0f, 4f));
        // Every piece except the fire pit sits at 32.05, and every piece is credited to the local
        // player as creator.
        Assert.All(pieces.Where(p => p.name != "fire_pit"), p => Assert.Equal(32.05f, p.transform.position.y, 3));
        Assert.All(pieces, p => Assert.Equal(Player.m_localPlayer.GetPlayerID(), RaiderCombat.Data(p).GetLong(ZDOVars.s_creator)));
        // A second build is refused because the spot is already taken, and a third is refused
        // while a siege runs.
        Assert.Equal("The outpost needs an open spot away from other pieces.", Run("siege outpost"));
        Run("siege test");
        Assert.Equal("End the current siege before building a test outpost.", Run("siege outpost"));
    }

    [Fact]
    public void StartSchedulesASiegeWithCooldownAndRefuses()
    {
        Load();
        Assert.StartsWith("Build a workbench", Run("siege start"));
        Outpost();
        RandEventSystem.instance.SetRandomEvent(new RandomEvent(), Vector3.zero);
        // A running vanilla raid blocks scheduling until it is cleared.
        Assert.Equal("Wait for the current Valheim raid to end.", Run("siege start"));
        RandEventSystem.instance.SetRandomEvent(null, Vector3.zero);
        Assert.Equal("Usage: siege start|test [easy|normal|hard]", Run("siege start 7"));
        // Start waits the default WarningSeconds of 600 and, as Normal, is the default difficulty.
        Assert.Equal("Normal siege scheduled here. At least 600 seconds to prepare before the nighttime assault.", Run("siege start"));
        Assert.Equal("A siege is already active. Use siege stop to end it.", Run("siege start hard"));
        Assert.True(ZoneSystem.instance.GetGlobalKey("siegenights_next_day", out var day));
        // Start writes a cooldown of the current day plus the default 3 CooldownDays. The reward
        // equals the default VictoryCoins of 120.
        Assert.Equal((EnvMan.instance.GetDay() + 3).ToString(), day);
        Assert.Equal(120, SiegePlugin.Current.RewardCoins);
    }

    [Fact]
    public void TestSchedulesATwentySecondWarningWithoutCooldownOrCoins()
    {
        Load();
        Outpost();
        // An unknown difficulty name gets the usage line rather than a fallback.
        Assert.Equal("Usage: siege start|test [easy|normal|hard]", Run("siege test extreme"));
        Assert.StartsWith("Hard test scheduled here. At least 20 seconds to prepare", Run("siege test hard"));
        Engine.Frame(Step);
        // One frame after the hard test is scheduled, the status shows 5 waves, 8 raiders in wave
        // 1 and a 20-second warning, even though WarningSeconds is 600.
        Assert.Equal("Hard siege: Warning, wave 1/5, target Defenders. 0/8 defeated. 20 seconds. Day, weather ThunderStorm.", Run("siege status"));
        // A test siege writes no cooldown key and carries no coins.
        Assert.False(ZoneSystem.instance.GetGlobalKey("siegenights_next_day", out _));
        Assert.Equal(0, SiegePlugin.Current.RewardCoins);
        // An unknown subcommand lists every subcommand.
        Assert.Equal("Usage: siege status | check | outpost | omen | start/test [easy|normal|hard] | reload | stop", Run("siege fly"));
    }

    [Fact]
    public void ReloadReadsTheSettingsFileAndClamps()
    {
        Load();
        Outpost();
        Settings("Sieges", "Difficulty = Easy", "MaxWaves = 2", "WarningSeconds = 5");
        // The reload summary reflects the new settings: Easy, Preset and 2 waves.
        Assert.Equal("Settings reloaded. Next siege: Easy, Preset, 2 waves.", Run("siege reload"));
        // A WarningSeconds of 5 is raised to 20, so 20 is the lowest warning a start can use.
        Assert.StartsWith("Easy siege scheduled here. At least 20 seconds", Run("siege start"));
        Assert.Equal(2, SiegePlugin.Current.Waves);
    }

    [Fact]
    public void StopEndsTheSiegeAndRemovesItsRaiders()
    {
        Load();
        // Stop with nothing running only says so.
        Assert.Equal("No siege is active.", Run("siege stop"));
        Outpost();
        Run("tod 0.9");
        Run("siege test");
        Wait(25);
        Assert.NotEmpty(Raiders);
        // Stop removes every raider, and the bare siege command then reports no siege.
        Assert.Equal("Siege ended.", Run("siege stop"));
        Assert.Empty(Raiders);
        Assert.Equal("No siege is active.", Run("siege"));
        Assert.True(ZoneSystem.instance.GetGlobalKey("siegenights_event", out var state));
        // After stop, the saved siege key holds "-" rather than being deleted.
        Assert.Equal("-", state);
    }
}
