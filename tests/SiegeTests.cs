/*
 * Covers a siege from start to end in a hosted world. This includes the victory reward split by
 * who dealt the damage, each way a siege can fail, pausing when the settlement is empty, the
 * warning waiting for night and for vanilla raids, automatic daily rolls, and saving and reloading
 * the state. The end-to-end tests advance time in Waits and read SiegePlugin.Current, the HUD
 * messages and the log in Output. The last two tests call SiegeRules and SiegeState directly.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SiegeNights.Tests;

public class SiegeTests : WorldTest
{
    private static SiegeState Current => SiegePlugin.Current;

    [Theory, InlineData(true), InlineData(false)]
    public void AVictoryDropsTheCoinsWhenPlayersDealtMostDamage(bool byPlayer)
    {
        Settings("Sieges", "WarningSeconds = 20", "Difficulty = Easy");
        Load();
        Outpost();
        Run("tod 0.9");
        Assert.StartsWith("Easy siege scheduled here. At least 20 seconds", Run("siege start"));
        // The loop runs for at most 200 seconds, killing raiders each second until the aftermath.
        // Fallen must never exceed the current wave's size.
        for (int i = 0; i < 200 && Current.Phase != Phase.Aftermath; i++)
        {
            Wait(1);
            Assert.InRange(Current.Fallen, 0, SiegeRules.WaveSize(Current.Difficulty, Current.Wave));
            Strike(byPlayer ? Player.m_localPlayer : null);
        }
        var coins = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Coins").ToArray();
        var messages = MessageHud.instance.m_messages;
        Assert.Equal(new[] { "Wave 1 of 3. Stand your ground.", "The assault breaks. You have a moment to repair and regroup." }, messages.Take(2));
        if (byPlayer)
        {
            Assert.Equal("The settlement held. Collect 120 coins at the workbench.", messages.Last());
            // The 120 coins drop as two stacks, 100 and 20, at 1.3 above the center.
            Assert.Equal(new[] { 100, 20 }, coins.Select(c => c.m_itemData.m_stack).Order().Reverse());
            Assert.All(coins, c => Assert.Equal(Current.Center + Vector3.up * 1.3f, c.transform.position));
        }
        else
        {
            // When nobody gets the credit for the damage, the siege still counts as held but drops
            // no coins.
            Assert.Equal("The settlement held. Defenders must deal most of the damage to earn the reward.", messages.Last());
            Assert.Empty(coins);
        }
        // Within 41 seconds of the aftermath, the siege has ended.
        Wait(41);
        Assert.Equal("No siege is active.", Run("siege"));
    }

    [Theory]
    [InlineData("daybreak", "Daybreak.")]
    [InlineData("timeout", "The warband withdrew before the wave was defeated.")]
    [InlineData("water", "The warband found no dry approach and withdrew.")]
    [InlineData("scatter", "The attackers scattered. The siege is over.")]
    public void DefeatsWithdrawTheWarband(string cause, string reason)
    {
        Settings("Sieges", "WaveSeconds = 60");
        Load();
        Outpost();
        Run("tod 0.9");
        Run("siege test");
        // A water level of 40 lies above the ground at 32, so raiders have no dry path.
        if (cause == "water") ZoneSystem.instance.m_waterLevel = 40f;
        Wait(25);
        if (cause == "daybreak") Run("tod 0.5");
        if (cause == "scatter") Raiders[0].transform.position += new Vector3(200f, 0f, 0f);
        // A timeout needs the 60-second wave plus 2 seconds. Water needs 17 more seconds. Daybreak
        // and scatter end the siege within 2.
        Wait(cause == "timeout" ? 62 : cause == "water" ? 17 : 2);
        Assert.Equal(Phase.Aftermath, Current.Phase);
        // A FinalCoins of -1 marks a siege that earned no reward.
        Assert.Equal(-1, Current.FinalCoins);
        Assert.Contains(reason, Output.ToString());
        Assert.Equal("The warband has withdrawn.", MessageHud.instance.m_messages.Last());
        Assert.Empty(Raiders);
    }

    [Fact]
    public void TimersPauseWhileNobodyIsAtTheSettlement()
    {
        Load();
        Outpost();
        Run("siege test");
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, -100f);
        Wait(2);
        // After 2 seconds the empty settlement has paused the siege. The timer then stays fixed
        // for 10 more seconds.
        var seconds = Current.Seconds;
        Wait(10);
        Assert.True(Current.Paused);
        Assert.Equal(seconds, Current.Seconds);
        Assert.Contains("The warband waits for defenders to return", GUI.Drawn);
        Player.m_localPlayer.transform.position = Vector3.up * 32f;
        Wait(3);
        Assert.False(Current.Paused);
        // Within 3 seconds of the player's return, the pause lifts and the timer runs again.
        Assert.True(Current.Seconds < seconds);
    }

    [Fact]
    public void TheWarningWaitsForNightAndRaidsThenReleasesRaidersWithinTheLimits()
    {
        Settings("Combat", "RaiderHealthMultiplier = 0.5");
        Settings("Rewards", "RewardManualTests = true");
        Load();
        Outpost();
        Run("siege test hard");
        // With RewardManualTests on, a test siege carries the 120 coins.
        Assert.Equal(120, Current.RewardCoins);
        Wait(25);
        // After 25 seconds in daytime the countdown has reached 0, but the phase is still Warning
        // while the siege waits for nightfall.
        Assert.Equal((Phase.Warning, 0f), (Current.Phase, Current.Seconds));
        Assert.Contains("The warband waits for nightfall", GUI.Drawn);
        // A vanilla raid is set directly through its private field. Even at night the siege stays
        // in its warning until the raid is cleared.
        HarmonyLib.AccessTools.Field(typeof(RandEventSystem), "m_randomEvent").SetValue(RandEventSystem.instance, new RandomEvent());
        Run("tod 0.9");
        Wait(3);
        Assert.Equal(Phase.Warning, Current.Phase);
        RandEventSystem.instance.SetRandomEvent(null, Vector3.zero);
        while (Raiders.Length == 0) Engine.Frame(Step);
        Assert.Equal(5, Raiders.Length);
        // With a multiplier of 0.5, every released raider has both maximum and current health of
        // 20.
        Assert.All(Raiders, r => Assert.Equal((20f, 20f), (r.GetMaxHealth(), r.GetHealth())));
        Run("siege stop");
        Settings("Sieges", "MaxAlive = 3");
        Run("siege reload");
        Run("siege test");
        Wait(26);
        // With MaxAlive set to 3, only 3 raiders are alive at once.
        Assert.Equal(3, Raiders.Length);
    }

    [Fact]
    public void AutomaticSiegesRollOnceADayAtAnOccupiedSettlement()
    {
        Settings("Sieges", "Automatic = true", "DailyChancePercent = 100");
        Load();
        Outpost();
        Run("tod 0.4");
        Wait(10);
        Assert.False(Current.Test);
        // At 100 percent and 0.4 of the day, a real siege is rolled within 10 seconds.
        Assert.Contains("Normal siege warning at", Output.ToString());
        Run("siege stop");
        void NextDays(int days) { ZNet.instance.m_netTime += days * EnvMan.instance.m_dayLengthSec; Wait(10); }
        // The same day gives no second roll. Two days later falls inside the 3-day cooldown. Day
        // three is blocked by an EventRate of 0.
        NextDays(0);
        Assert.Null(Current);
        NextDays(2);
        Assert.Null(Current);
        ZoneSystem.instance.SetGlobalKey("EventRate 0");
        NextDays(1);
        Assert.Null(Current);
        ZoneSystem.instance.SetGlobalKey("EventRate 1");
        Settings("Sieges", "DailyChancePercent = 0");
        Run("siege reload");
        // A roll at 0 percent spends the day's chance, so raising it back to 100 leaves that same
        // day empty. The next day gives a siege.
        NextDays(0);
        Assert.Null(Current);
        Settings("Sieges", "DailyChancePercent = 100");
        Run("siege reload");
        NextDays(0);
        Assert.Null(Current);
        NextDays(1);
        Assert.NotNull(Current);
    }

    [Fact]
    public void AReloadedWorldResumesTheSiegeAndDiscardsAnInvalidOne()
    {
        Load();
        Outpost();
        ZNet.instance.m_netTime = 1.9 * EnvMan.instance.m_dayLengthSec;
        Run("siege start");
        // The start followed by a stop leaves the cooldown key behind. The test siege that follows
        // leaves it unchanged.
        Run("siege stop");
        Run("siege test");
        Wait(25);
        var status = Run("siege status");
        Reload();
        // After a reload, the status must match up to "defeated", with 6 raiders restored. Only
        // the tally and the timer after that word may differ.
        Assert.StartsWith(status[..status.IndexOf("defeated")], Run("siege status"));
        Assert.Equal(6, Raiders.Length);
        Assert.True(ZoneSystem.instance.GetGlobalKey("siegenights_next_day", out var cooldown));
        // The cooldown from the earlier start survives both the stop and the reload.
        Assert.Equal((EnvMan.instance.GetDay() + 3).ToString(), cooldown);
        Strike(Player.m_localPlayer);
        Wait(2);
        Assert.Equal(Phase.Breather, Current.Phase);

        // The unreadable state is logged, replaced with "-", and leaves no siege.
        ZoneSystem.instance.SetGlobalKey("siegenights_event 2,garbage");
        Reload();
        Assert.Contains("Discarded invalid saved siege state.", Output.ToString());
        Assert.True(ZoneSystem.instance.GetGlobalKey("siegenights_event", out var state));
        Assert.Equal("-", state);
        Assert.Null(Current);
    }

    [Fact]
    public void RulesSetWavesObjectivesAndShares()
    {
        Assert.Equal(3, SiegeRules.WaveCount(Difficulty.Easy, 5));
        Assert.Equal(3, SiegeRules.WaveCount(Difficulty.Hard, 3));
        // Easy gives 3 waves even with a cap of 5. Hard stays at its cap of 3. A cap of 0 lets
        // Normal reach 4.
        Assert.Equal(4, SiegeRules.WaveCount(Difficulty.Normal, 0));
        Assert.Equal(new[] { 5, 15, 24 }, new[] { SiegeRules.WaveSize(Difficulty.Easy, 1), SiegeRules.WaveSize(Difficulty.Normal, 4), SiegeRules.WaveSize(Difficulty.Hard, 5) });
        Assert.Equal(Objectives.Defenders, SiegeRules.Objective(Difficulty.Easy, Objectives.Preset, 3));
        Assert.Equal(Objectives.Gates, SiegeRules.Objective(Difficulty.Hard, Objectives.Preset, 2));
        Assert.Equal(Objectives.Structures, SiegeRules.Objective(Difficulty.Hard, Objectives.Preset, 3));
        Assert.Equal(Objectives.Defenders, SiegeRules.Objective(Difficulty.Normal, Objectives.Preset, 1));
        Assert.Equal(Objectives.Gates, SiegeRules.Objective(Difficulty.Normal, Objectives.Gates, 1));
        // Coins need strictly more than half of the damage: 1 of 2 fails, 2 of 3 passes, and 0 of
        // 0 fails.
        Assert.False(SiegeRules.EarnsCoins(1f, 2f));
        Assert.True(SiegeRules.EarnsCoins(2f, 3f));
        Assert.False(SiegeRules.EarnsCoins(0f, 0f));
        // The true and false cases give 0.7 and 0.3, and a zero total gives 0.
        Assert.Equal(.7f, SiegeRules.CombineDamageShare(100f, 40f, .5f, true), 5);
        Assert.Equal(.3f, SiegeRules.CombineDamageShare(100f, 40f, .5f, false), 5);
        Assert.Equal(0f, SiegeRules.CombineDamageShare(0f, 10f, 1f, true));
    }

    [Fact]
    public void StateRoundTripsAndRejectsBadLines()
    {
        var line = new SiegeState
        {
            Id = 5, Phase = Phase.Assault, Center = new(1.5f, 2f, 3.25f), Wave = 2, Waves = 3, Released = 4, Fallen = 2, DefeatedSlots = 0b101,
            AliveLimit = 14, HealthMultiplier = .6f, Seconds = 12.5f, PlayerDamage = 3f, TotalDamage = 4f, FinalCoins = -1, Paused = true,
            ClockAtWrite = 1234.5, WaveSeconds = 100, RepairSeconds = 20,
        }.Encode();
        // Every field survives an encode and decode unchanged.
        Assert.Equal(line, SiegeState.Decode(line).Encode());
        string With(int index, string value) { var parts = line.Split(','); parts[index] = value; return string.Join(",", parts); }
        // Setting field 0 to 1 and keeping 24 fields decodes as an older layout. WaveSeconds
        // becomes 165 and RepairSeconds 22, and DefeatedSlots is kept.
        var old = SiegeState.Decode(string.Join(",", With(0, "1").Split(',').Take(24)));
        Assert.Equal((165, 22, 0b101), (old.WaveSeconds, old.RepairSeconds, old.DefeatedSlots));
        // Each line here must decode to null: an empty line, one of 513 characters, an unknown
        // field 0, a current line cut to 24 fields, out-of-range values, NaN, a non-number and an
        // integer overflow.
        foreach (var bad in new[] { "", new string('1', 513), With(0, "3"), string.Join(",", line.Split(',').Take(24)), With(12, "2"),
            With(1, "0"), With(2, "9"), With(6, "4"), With(9, "5"), With(23, "7"), With(23, "129"), With(20, "NaN"), With(16, "1"),
            With(14, "x"), With(1, "99999999999999999999"), With(24, "30"), With(19, "31") })
            Assert.Null(SiegeState.Decode(bad));
    }
}
