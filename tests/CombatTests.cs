/*
 * Checks how raiders fight during a siege: whether tagged raiders strike each other, how damage is
 * credited to players, how deaths are tallied and what drops loot, when raiders march or hold,
 * which objective they attack, and how ambient spawns are held back. Most tests reach the assault
 * through StartAssault, spawn creatures tagged with Current.Id, advance time with Wait, and then
 * assert on health and on ZDO values read through RaiderCombat.Data. Creatures spawned without an
 * id are the untagged comparison group.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SiegeNights.Tests;

public class CombatTests : WorldTest
{
    /// <summary>
    /// Reads SiegePlugin.Current again on every access, so after a siege test, stop or reload it
    /// reflects the newest state and never one captured earlier.
    /// </summary>
    private static SiegeState Current => SiegePlugin.Current;

    /// <summary>
    /// Sets the objective in the settings file before Load so the world starts with it. It moves
    /// the clock to 0.9 of the day, as the night-dependent tests elsewhere do, and starts a test
    /// siege. Its 20-second warning ends inside the 22-second Wait, and the final assert makes a
    /// setup failure show here rather than in a later check.
    /// </summary>
    private void StartAssault(string objective = "Preset")
    {
        Settings("Sieges", $"Objectives = {objective}");
        Load();
        Outpost();
        Run("tod 0.9");
        Run("siege test");
        Wait(22);
        Assert.Equal(Phase.Assault, Current.Phase);
    }

    /// <summary>
    /// A null attacker gives a hit credited to nobody, which the crediting test uses to separate
    /// player damage from all damage.
    /// </summary>
    private static void Hit(Character target, HitData.DamageTypes damage, Character attacker) =>
        target.Damage(new HitData { m_damage = damage, m_attacker = attacker });

    [Fact]
    public void RaidersNeverFightEachOtherButOthersDo()
    {
        StartAssault();
        var side = Current.Center + new Vector3(4f, 0f, 4f);
        // Both raiders carry the siege id and stand side by side, so each is within reach of the
        // other.
        var pair = new[] { Spawn("Greydwarf", side, Current.Id), Spawn("Skeleton_NoArcher", side + Vector3.right, Current.Id) };
        var others = new[] { Spawn("Greydwarf", new Vector3(120f, 32f, 0f)), Spawn("Skeleton_NoArcher", new Vector3(121f, 32f, 0f)) };
        Hit(pair[0], new() { m_damage = 5f }, pair[1]);
        Wait(10);
        // Both raiders must still read 40 after 10 seconds. This proves the 5 damage from a fellow
        // raider was dropped and that the two never attacked each other afterwards.
        Assert.All(pair, raider => Assert.Equal(40f, raider.GetHealth()));
        // The untagged pair must have fought: each one is either destroyed, and so compares equal
        // to null, or is below 40.
        Assert.All(others, creature => Assert.True(creature == null || creature.GetHealth() < 40f));
    }

    [Fact]
    public void DamageIsCreditedToPlayersDirectlyAndThroughTicks()
    {
        Load();
        var player = Player.m_localPlayer;
        var raider = Spawn("Greydwarf", new Vector3(0f, 32f, 30f), 1L);
        var data = RaiderCombat.Data(raider);
        // The raider's health is raised to 1000 so that none of the hits below can kill it
        // mid-test.
        data.Set(ZDOVars.s_health, 1000f);
        void Expect(float all, float byPlayer)
        {
            Assert.Equal(all, data.GetFloat("siegenights_damage_all"), 3);
            Assert.Equal(byPlayer, data.GetFloat("siegenights_damage_player"), 3);
        }
        Hit(raider, new() { m_damage = 10f }, player);
        Hit(raider, new() { m_damage = 10f }, null);
        // Direct hits count at once: both hits add to the total of 20, but only the player's 10
        // counts as player damage.
        Expect(20f, 10f);
        Hit(raider, new() { m_fire = 10f, m_spirit = 10f, m_poison = 10f }, player);
        Wait(3);
        // Fire, spirit and poison deal their 30 over time within 3 seconds, and all 30 is credited
        // to the player who applied it: 20+30=50 and 10+30=40.
        Expect(50f, 40f);
        Hit(raider, new() { m_fire = 10f }, player);
        Hit(raider, new() { m_fire = 10f }, null);
        Wait(5);
        // Two fire hits add separately: the total rises by 20 to 70, but only the player's 10 is
        // credited to the player, reaching 50.
        Expect(70f, 50f);
        Hit(raider, new() { m_poison = 10f }, player);
        Hit(raider, new() { m_poison = 4f }, null);
        Wait(3);
        // The totals rise by only 10, to 80 and 60. The weaker unattributed poison of 4 neither
        // adds damage nor takes the credit from the player's poison.
        Expect(80f, 60f);
    }

    [Fact]
    public void ADeathIsTalliedAtOnceAndOnlyOthersDropLoot()
    {
        StartAssault();
        var raider = Raiders[0];
        raider.Damage(new HitData { m_damage = new() { m_damage = 100f }, m_attacker = Player.m_localPlayer });
        var tagged = Spawn("Greydwarf", new Vector3(30f, 32f, 30f), Current.Id);
        var plain = Spawn("Greydwarf", new Vector3(-30f, 32f, 30f));
        Hit(tagged, new() { m_damage = 100f }, Player.m_localPlayer);
        Hit(plain, new() { m_damage = 100f }, Player.m_localPlayer);
        // A single frame is enough for the wave raider's death to be counted.
        Engine.Frame(Step);
        Assert.Equal(1, Current.Fallen);
        Wait(3);
        // After 3 more seconds the count is still 1. The death is not counted twice, and the extra
        // tagged Greydwarf, which belongs to no wave, does not add to it.
        Assert.Equal(1, Current.Fallen);
        var loot = Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "TrophyGreydwarf").ToArray();
        // Only the untagged Greydwarf leaves a trophy, placed 0.5 above the spot where it died.
        Assert.Equal(new Vector3(-30f, 32.5f, 30f), Assert.Single(loot).transform.position);
    }

    [Fact]
    public void RaidersHoldOutsideTheAssaultAndMarchInIt()
    {
        Load();
        Outpost();
        Run("siege test");
        // No time-of-day change comes first, so after 1.5 seconds the siege is still in its
        // warning.
        Wait(1.5f);
        var player = Player.m_localPlayer.transform;
        void Holds(Vector3 start)
        {
            var guard = Spawn("Greydwarf", start, Current.Id);
            Wait(3);
            // The guard must stand exactly where it spawned, so it has not moved at all.
            Assert.Equal(start, guard.transform.position);
        }
        Holds(player.position + new Vector3(10f, 0f, 0f));
        var start = Current.Center + new Vector3(0f, 0f, 40f);
        var raider = Spawn("Greydwarf", start, Current.Id);
        Run("tod 0.9");
        Wait(20);
        // At night the assault starts, and within 20 seconds the raider has marched from 40 out to
        // inside 30 of the center.
        Assert.True(SiegeRules.HorizontalDistance(raider.transform.position, Current.Center) < 30f);
        player.position = new Vector3(0f, 32f, -100f);
        Wait(2);
        // Taking the player 100 away pauses the siege, and a new guard must then hold as it did in
        // the warning.
        Assert.True(Current.Paused);
        Holds(player.position + new Vector3(10f, 0f, 0f));
    }

    [Fact]
    public void GatesAreTheObjectiveOnlyWhenTheyMayBeHit()
    {
        StartAssault("Gates");
        var gate = Object.FindObjectsOfType<Door>().Single();
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, -50f);
        // With the door's state set to 1, the gate keeps full health through 40 seconds. With
        // state 0 it is damaged or destroyed, so raiders only attack the gate in state 0.
        RaiderCombat.Data(gate).Set(ZDOVars.s_state, 1);
        Wait(40);
        Assert.Equal(100f, RaiderCombat.Data(gate).GetFloat(ZDOVars.s_health));
        RaiderCombat.Data(gate).Set(ZDOVars.s_state, 0);
        Wait(40);
        Assert.True(gate == null || RaiderCombat.Data(gate).GetFloat(ZDOVars.s_health) < 100f);
        Run("siege stop");
        // The player returns to the center before a new test siege is started under the Defenders
        // objective.
        Player.m_localPlayer.transform.position = Vector3.up * 32f;
        Settings("Sieges", "Objectives = Defenders");
        Run("siege reload");
        Run("siege test");
        var wall = Object.FindObjectsOfType<WearNTear>().First(p => p.name == "woodwall");
        // A tagged raider's 30 damage to a wall is dropped entirely while the objective is
        // Defenders.
        wall.Damage(new HitData { m_damage = new() { m_damage = 30f }, m_attacker = Spawn("Greydwarf", Vector3.zero, Current.Id) });
        Assert.Equal(100f, RaiderCombat.Data(wall).GetFloat(ZDOVars.s_health));
    }

    [Fact]
    public void RaidersKeepOnlyPlayerOrTamedTargets()
    {
        StartAssault();
        var raider = Spawn("Greydwarf", Current.Center + new Vector3(5f, 0f, 0f), Current.Id);
        var tame = Spawn("Skeleton_NoArcher", raider.transform.position - Vector3.right);
        // The creature is untagged but marked tamed. It must be hurt or killed within 6 seconds,
        // so raiders keep it as a target.
        RaiderCombat.Data(tame).Set(ZDOVars.s_tamed, true);
        Wait(6);
        Assert.True(tame == null || tame.GetHealth() < 40f);
    }

    [Fact]
    public void AnOrphanedRaiderIsRemovedAfterThirtySeconds()
    {
        Load();
        // No siege uses id 12345, so this raider has no siege to belong to.
        var raider = Spawn("Greydwarf", new Vector3(0f, 32f, 30f), 12345L);
        Wait(29);
        // The raider is still alive at 29 seconds and is destroyed by 31.
        Assert.True(raider != null);
        Wait(2);
        Assert.True(raider == null);
    }

    [Fact]
    public void TheSiegeZoneBlocksAmbientSpawnsAndEventsUntilTheAftermath()
    {
        StartAssault();
        var boss = new GameObject("Boss");
        boss.SetActive(false);
        boss.AddComponent<ZNetView>();
        // The boss template stays inactive and serves only as the boss spawner's prefab.
        boss.AddComponent<Character>().m_boss = true;
        boss.AddComponent<MonsterAI>();
        var place = Current.Center + new Vector3(0f, 0f, 100f);
        new GameObject("Spawner").AddComponent<CreatureSpawner>().m_creaturePrefab = ZNetScene.instance.GetPrefab("Ulv");
        new GameObject("Boss spawner").AddComponent<CreatureSpawner>().m_creaturePrefab = boss;
        new GameObject("Area") { transform = { position = place } }.AddComponent<SpawnArea>().m_prefab = ZNetScene.instance.GetPrefab("Goblin");
        new GameObject("System").AddComponent<SpawnSystem>().m_spawners.Add(new() { m_prefab = ZNetScene.instance.GetPrefab("Seeker") });
        RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = "army" });
        int Count(string name) => Object.FindObjectsOfType<Character>().Count(c => c.name == name);
        Wait(11);
        // During the assault, after 11 seconds no Ulv, Goblin or Seeker has spawned, while the
        // boss spawner still produced its boss.
        Assert.Equal((0, 0, 0, 1), (Count("Ulv"), Count("Goblin"), Count("Seeker"), Count("Boss")));
        Assert.Null(RandEventSystem.instance.GetCurrentRandomEvent());
        // The siege keeps its own weather, and no vanilla random event starts while it lasts.
        Assert.EndsWith("weather ThunderStorm.", Run("siege status"));
        Run("tod 0.5");
        Wait(12);
        Assert.Equal(Phase.Aftermath, Current.Phase);
        // Once the aftermath begins at tod 0.5, all three blocked spawn sources work again, the
        // held event starts and the weather clears.
        Assert.True(Count("Ulv") > 0 && Count("Goblin") > 0 && Count("Seeker") > 0);
        Assert.NotNull(RandEventSystem.instance.GetCurrentRandomEvent());
        Assert.EndsWith("weather Clear.", Run("siege status"));
    }
}
