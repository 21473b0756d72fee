/*
 * Binds the siege settings to the BepInEx config file, with allowed ranges. Also holds static
 * formulas that the presentation imports: wave count and size per difficulty, the objective for
 * each wave, the coin threshold, a running share of damage dealt by players, and distance on the
 * ground plane.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace SiegeNights;

internal sealed class SiegeRules(ConfigFile config)
{
    internal readonly ConfigEntry<bool> Automatic = config.Bind("Sieges", "Automatic", false, "Enable random sieges on occupied settlements. Manual playtests remain available to the host.");
    internal readonly ConfigEntry<bool> TestPayout = config.Bind("Rewards", "RewardManualTests", false, "Allow the manual test command to award coins.");
    internal readonly ConfigEntry<Difficulty> Difficulty = config.Bind("Sieges", "Difficulty", SiegeNights.Difficulty.Normal, "Choose Easy, Normal or Hard.");
    internal readonly ConfigEntry<Objectives> Target = config.Bind("Sieges", "Objectives", Objectives.Preset, "Preset, Defenders, Gates or Structures. The preset can change the objective between waves.");
    /// <summary>
    /// Zero means the difficulty preset decides; otherwise WaveCount uses this value as a cap.
    /// </summary>
    internal readonly ConfigEntry<int> MaxWaves = config.Bind("Sieges", "MaxWaves", 0, Range("Maximum waves per siege. 0 uses the preset.", 0, 5));
    internal readonly ConfigEntry<int> MaxAlive = config.Bind("Sieges", "MaxAlive", 14, Range("Maximum number of living siege raiders at once.", 3, 30));
    internal readonly ConfigEntry<int> Chance = config.Bind("Sieges", "DailyChancePercent", 25, Range("Chance of a siege on each eligible day.", 0, 100));
    internal readonly ConfigEntry<int> CooldownDays = config.Bind("Sieges", "CooldownDays", 3, Range("Minimum in-game days between sieges.", 1, 30));
    internal readonly ConfigEntry<int> WarningSeconds = config.Bind("Sieges", "WarningSeconds", 600, Range("Minimum real seconds of warning before the nighttime assault.", 20, 1200));
    internal readonly ConfigEntry<int> WaveSeconds = config.Bind("Sieges", "WaveSeconds", 240, Range("Time allowed to defeat each wave.", 60, 900));
    internal readonly ConfigEntry<int> RepairSeconds = config.Bind("Sieges", "RepairSeconds", 35, Range("Time between waves to repair and regroup.", 10, 180));
    internal readonly ConfigEntry<int> MinimumStructures = config.Bind("Settlement", "MinimumStructures", 6, Range("Minimum nearby player-built structural pieces.", 3, 80));
    internal readonly ConfigEntry<float> HealthScale = config.Bind("Combat", "RaiderHealthMultiplier", .6f, new ConfigDescription("Fraction of a raider's normal health.", new AcceptableValueRange<float>(.15f, 1)));
    internal readonly ConfigEntry<int> Coins = config.Bind("Rewards", "VictoryCoins", 120, Range("One shared coin reward after a qualifying victory.", 0, 999));

    /// <summary>
    /// Shorthand for a description with an inclusive integer range.
    /// </summary>
    private static ConfigDescription Range(string description, int min, int max) => new(description, new AcceptableValueRange<int>(min, max));

    /// <summary>
    /// Easy has 3 waves, Normal 4 and Hard 5. A non-zero limit can only lower the count: Hard with
    /// a limit of 2 gives 2, and Easy with a limit of 5 stays at 3.
    /// </summary>
    internal static int WaveCount(Difficulty difficulty, int limit)
    {
        var count = difficulty switch
        {
            SiegeNights.Difficulty.Easy => 3,
            SiegeNights.Difficulty.Hard => 5,
            _ => 4,
        };
        return limit != 0 ? System.Math.Min(count, limit) : count;
    }

    /// <summary>
    /// Raiders per wave, growing with the wave number. At wave 3 this is 9 on Easy, 12 on Normal
    /// and 16 on Hard.
    /// </summary>
    internal static int WaveSize(Difficulty difficulty, int wave) => difficulty switch
    {
        SiegeNights.Difficulty.Easy => 3 + 2 * wave,
        SiegeNights.Difficulty.Hard => 4 + 4 * wave,
        _ => 3 + 3 * wave,
    };
    /// <summary>
    /// A configured objective always wins. With the preset, Easy always gets Defenders and Hard
    /// gets Structures from wave 3. Otherwise wave 1 gets Defenders and later waves get Gates, so
    /// Normal and Hard both use Gates at wave 2.
    /// </summary>
    internal static Objectives Objective(Difficulty difficulty, Objectives configured, int wave)
    {
        if (configured != Objectives.Preset) return configured;
        return difficulty switch { SiegeNights.Difficulty.Easy => Objectives.Defenders, SiegeNights.Difficulty.Hard when wave >= 3 => Objectives.Structures, _ when wave == 1 => Objectives.Defenders, _ => Objectives.Gates };
    }

    // Strictly more than half is required; one point out of two earns nothing.
    internal static bool EarnsCoins(float playerDamage, float totalDamage) => totalDamage > 0 && playerDamage > totalDamage * .5f;

    /// <summary>
    /// Remaining is the total after this hit. The total before it is rebuilt, weighted by the old
    /// share, and the new damage is added if a player dealt it. For example, remaining 100 and
    /// added 20 at a share of 0.5 from a player gives (80·0.5 + 20)/100 = 0.6. A total of zero or
    /// less gives 0, and the result is held to 0–1.
    /// </summary>
    internal static float CombineDamageShare(float remaining, float added, float previousShare, bool fromPlayer)
    {
        if (remaining <= 0) return 0;
        var previous = System.Math.Max(0, remaining - added);
        return System.Math.Min(1, System.Math.Max(0, (previous * previousShare + (fromPlayer ? added : 0)) / remaining));
    }

    /// <summary>
    /// Height is ignored, so a player far above or below the centre still counts as near.
    /// </summary>
    internal static float HorizontalDistance(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
