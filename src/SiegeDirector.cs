/*
 * Runs a server-driven settlement siege. A Tick about once a second schedules a siege at a
 * qualifying base during the day and counts down a warning. It then opens waves at night, spawns
 * tagged raiders around the base and tallies their deaths until the last wave falls, time runs
 * out, day breaks or a raider strays too far. On every Publish the whole SiegeState is encoded
 * into one world global key, and clients rebuild Current from it in ReadState rather than running
 * the logic themselves. Client-side deaths reach the server through a routed RPC that is resent
 * until acknowledged, and Deposit counts each slot once whichever path reports it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace SiegeNights;

internal sealed class SiegeDirector
{
    private const string StateKey = "siegenights_event";
    private const string RollKey = "siegenights_last_roll";
    private const string CooldownKey = "siegenights_next_day";
    /// <summary>
    /// Raider ZDOs carry the siege Id, the wave number and a 1-based slot under these keys; a ZDO
    /// counts toward the running wave only when Id and wave both match and the slot is in range.
    /// </summary>
    internal const string RaiderKey = "siegenights_raider";
    internal const string WaveKey = "siegenights_wave";
    internal const string SlotKey = "siegenights_slot";
    /// <summary>
    /// Per-raider damage totals read when the raider dies; Deposit accepts them only if player
    /// damage does not exceed the all-source figure.
    /// </summary>
    internal const string DamageAllKey = "siegenights_damage_all";
    internal const string DamagePlayerKey = "siegenights_damage_player";
    internal const string ReportRpc = "SiegeNights.RaiderDeath";
    internal const string AckRpc = "SiegeNights.DeathAck";

    private readonly ManualLogSource _log;
    private ZoneSystem _world;
    private ZRoutedRpc _rpc;
    /// <summary>
    /// Last global key text seen or written; ReadState skips decoding while the key still equals
    /// it.
    /// </summary>
    private string _encoded;
    private float _lastTick;
    /// <summary>
    /// Seconds of consecutive ticks in which raiders were due but none spawned, none died and none
    /// were alive; reaching 15 ends the siege.
    /// </summary>
    private float _spawnBlockedFor;
    /// <summary>
    /// -1 means no day rolled yet, so day 0 can still be rolled.
    /// </summary>
    private int _lastRoll = -1;
    private int _nextDay;
    private bool _paused;
    private float _nextPublish;
    private float _nextSearch;
    private Settlement _settlement = new();
    /// <summary>
    /// Scratch lists filled by ReadRaiders; only _near is examined afterwards.
    /// </summary>
    private readonly List<ZDO> _near = new(), _far = new();
    private readonly List<Vector3> _sites = new();
    /// <summary>
    /// Slot to raider ZDO seen or spawned in the current wave; ReceiveDeath uses it to reject a
    /// report naming a different object for a known slot.
    /// </summary>
    private readonly Dictionary<int, ZDOID> _waveRaiders = new();
    /// <summary>
    /// Client side: death reports awaiting a server acknowledgement, keyed by raider id, each with
    /// an unscaled-time expiry.
    /// </summary>
    private readonly Dictionary<ZDOID, (ZPackage Payload, float Expires)> _pendingDeaths = new();
    /// <summary>
    /// Reused snapshot of the _pendingDeaths keys so entries can be removed while looping.
    /// </summary>
    private readonly List<ZDOID> _pendingIds = new();

    internal readonly SiegeRules Rules;
    internal SiegeState Current { get; private set; }

    internal bool Ready => ZoneSystem.instance != null && ZNet.instance != null && ZRoutedRpc.instance is not null &&
        ZDOMan.instance is not null && ZNetScene.instance != null && EnvMan.instance != null;

    internal SiegeDirector(SiegeRules rules, ManualLogSource log)
    {
        Rules = rules;
        _log = log;
    }

    internal void Tick(float now)
    {
        // Leaving a world drops the cached world and state, so the next world is detected as new
        // below.
        if (!Ready)
        {
            _world = null;
            Current = null;
            return;
        }
        // A new routed RPC instance needs both handlers registered again, and reports queued for
        // the old connection are discarded.
        if (_rpc != ZRoutedRpc.instance)
        {
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<ZPackage>(ReportRpc, ReceiveDeath);
            _rpc.Register<ZDOID>(AckRpc, ReceiveAcknowledgement);
            _pendingDeaths.Clear();
        }
        // New world: roll and cooldown days are reloaded from global keys and all timers restart,
        // so the first elapsed value is near zero.
        if (_world != ZoneSystem.instance)
        {
            _world = ZoneSystem.instance;
            _encoded = null;
            Current = null;
            _lastRoll = ReadDay(RollKey, -1);
            _nextDay = ReadDay(CooldownKey, 0);
            _lastTick = now;
            _spawnBlockedFor = 0f;
            _nextPublish = now;
            _nextSearch = now;
            _paused = false;
            _settlement = new Settlement();
            _waveRaiders.Clear();
        }
        // Clients mirror the published state every tick; the server decodes only while it has no
        // siege, which restores a saved siege after loading.
        if (Current is null || !ZNet.instance.IsServer()) ReadState();

        // Tick runs about once a second; clamping to 0–3 s keeps a stall from eating a large part
        // of a wave timer in one step.
        float elapsed = Mathf.Clamp(now - _lastTick, 0f, 3f);
        _lastTick = now;
        if (!ZNet.instance.IsServer())
        {
            RetryDeathReports(now);
            return;
        }
        // A paused game freezes every server timer.
        if (Time.timeScale <= 0f) return;

        var siege = Current;
        if (siege is null)
        {
            Schedule(now);
            return;
        }
        // Aftermath only keeps the result visible for its countdown, then clears the key.
        if (siege.Phase == Phase.Aftermath)
        {
            siege.Seconds -= elapsed;
            if (siege.Seconds <= 0f) Clear();
            return;
        }
        // While nobody is at the settlement, timers stop; Publish runs only when the pause flag
        // flips.
        bool inhabited = _settlement.IsOccupied(siege.Center);
        if (_paused != !inhabited)
        {
            _paused = !inhabited;
            Publish();
        }
        if (!inhabited) return;
        // Daylight during fighting or a repair break is a loss; Warning is exempt because it waits
        // for night anyway.
        if (siege.Phase is Phase.Assault or Phase.Breather && siege.NightOnly && !EnvMan.IsNight())
        {
            Finish(false, "Daybreak. The warband withdrew before the settlement defeated every wave.");
            return;
        }
        siege.Seconds = Mathf.Max(0f, siege.Seconds - elapsed);
        switch (siege.Phase)
        {
            case Phase.Warning:
                // Warning ends only when its timer is spent, it is night and no vanilla raid runs;
                // meanwhile the state is republished every 5 s.
                if (siege.Seconds <= 0f && (!siege.NightOnly || EnvMan.IsNight()) && VanillaRaidClear())
                    OpenWave();
                else if (now >= _nextPublish) Publish();
                break;
            case Phase.Breather:
                if (siege.Seconds <= 0f) OpenWave();
                else if (now >= _nextPublish) Publish();
                break;
            case Phase.Assault:
                AdvanceWave(elapsed);
                break;
        }
    }

    /// <summary>
    /// Automatic roll: runs only between day fractions 0.31 and 0.73, with Automatic on, no vanilla
    /// raid and no zero event rate.
    /// </summary>
    private void Schedule(float now)
    {
        float day = EnvMan.instance.GetDayFraction();
        if (!Rules.Automatic.Value || !VanillaRaidClear() || day < 0.31f || day >= 0.73f) return;
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.EventRate, out float eventRate) && eventRate <= 0f) return;
        int today = EnvMan.instance.GetDay();
        // At most one roll per in-game day, none before the cooldown day, and the settlement
        // search is throttled to once every 8 s.
        if (today == _lastRoll || today < _nextDay || now < _nextSearch) return;
        _nextSearch = now + 8f;
        _sites.Clear();
        foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
        {
            if (zdo.GetBool(ZDOVars.s_dead))
                continue;
            // Each living character ZDO near a qualifying base contributes that base's center,
            // unless a found center already lies within BuildRadius.
            if (_settlement.TryFind(zdo.GetPosition(), Rules.MinimumStructures.Value, out var center) &&
                !_sites.Exists(site => SiegeRules.HorizontalDistance(site, center) < Settlement.BuildRadius))
                _sites.Add(center);
        }
        // With no site the day is not recorded, so the search repeats 8 s later; once a site
        // exists the roll is saved to its world key.
        if (_sites.Count == 0) return;
        _lastRoll = today;
        SetDay(RollKey, today);
        // Chance is a percentage: Chance 25 starts a siege when Range(0, 100) yields 0 to 24, at a
        // randomly chosen site.
        if (UnityEngine.Random.Range(0, 100) < Rules.Chance.Value)
            Begin(_sites[UnityEngine.Random.Range(0, _sites.Count)], Rules.Difficulty.Value, false);
    }

    internal string Check(Vector3 position)
    {
        if (_settlement.TryFind(position, Rules.MinimumStructures.Value, out _))
            return "This settlement qualifies for a siege.";
        return
            $"Build a workbench, two other base objects (such as a bed and campfire), and {Rules.MinimumStructures.Value} walls, floors or roof pieces close together.";
    }

    /// <summary>
    /// Host command path: refuses while a siege or vanilla raid is active, and starts at the
    /// settlement center found near position, not at position itself.
    /// </summary>
    internal string Start(Vector3 position, Difficulty difficulty, bool test)
    {
        if (Current is not null) return "A siege is already active. Use siege stop to end it.";
        if (!VanillaRaidClear()) return "Wait for the current Valheim raid to end.";
        if (!_settlement.TryFind(position, Rules.MinimumStructures.Value, out var center)) return Check(position);
        Begin(center, difficulty, test);
        return test
            ? $"{difficulty} test scheduled here. At least 20 seconds to prepare, then the first wave waits for nightfall."
            : $"{difficulty} siege scheduled here. At least {Rules.WarningSeconds.Value} seconds to prepare before the nighttime assault.";
    }

    private void Begin(Vector3 center, Difficulty difficulty, bool test)
    {
        // Id is the UTC tick count at creation; it tags every raider and seeds the approach
        // bearing in SpawnRaider.
        Current = new SiegeState
        {
            Id = DateTime.UtcNow.Ticks,
            Center = center,
            Difficulty = difficulty,
            Wave = 1,
            Waves = SiegeRules.WaveCount(difficulty, Rules.MaxWaves.Value),
            Phase = Phase.Warning,
            Target = Rules.Target.Value,
            Seconds = test ? 20f : Rules.WarningSeconds.Value,
            Test = test,
            NightOnly = true,
            AliveLimit = Rules.MaxAlive.Value,
            HealthMultiplier = Rules.HealthScale.Value,
            RewardCoins = (test && !Rules.TestPayout.Value) ? 0 : Rules.Coins.Value,
            WaveSeconds = Rules.WaveSeconds.Value,
            RepairSeconds = Rules.RepairSeconds.Value
        };
        // Test sieges leave the automatic cooldown untouched.
        if (!test)
        {
            _nextDay = EnvMan.instance.GetDay() + Rules.CooldownDays.Value;
            SetDay(CooldownKey, _nextDay);
        }
        _paused = false;
        Publish();
        _log.LogInfo($"{difficulty} siege warning at {center}, {Current.Waves} waves.");
    }

    /// <summary>
    /// Per-wave counters reset here; Wave itself advances only in AdvanceWave after a wave falls.
    /// </summary>
    private void OpenWave()
    {
        Current.Phase = Phase.Assault;
        Current.Seconds = Current.WaveSeconds;
        Current.Released = 0;
        Current.Fallen = 0;
        Current.DefeatedSlots = 0;
        _spawnBlockedFor = 0f;
        _waveRaiders.Clear();
        Publish();
        _log.LogInfo($"Wave {Current.Wave}/{Current.Waves} started. Objective {SiegeRules.Objective(Current.Difficulty, Current.Target, Current.Wave)}.");
    }

    /// <summary>
    /// Assault step: scans loaded ZDOs around the center for this siege's current-wave raiders,
    /// rebuilds the slot map from them, counts living ones and deposits dead ones, then picks next
    /// wave, victory, timeout or releasing more raiders.
    /// </summary>
    private void AdvanceWave(float elapsed)
    {
        var siege = Current;
        int alive = 0;
        bool changed = false;
        bool leftArea = false;
        ReadRaiders();
        foreach (var zdo in _near)
        {
            if (zdo.GetLong(RaiderKey) != siege.Id || zdo.GetInt(WaveKey) != siege.Wave) continue;
            int slot = zdo.GetInt(SlotKey);
            if (slot is < 1 || slot > SiegeRules.WaveSize(siege.Difficulty, siege.Wave)) continue;
            _waveRaiders[slot] = zdo.m_uid;
            // Released rises to the highest slot seen, so after a reload it recovers from the
            // tagged raiders that still exist.
            siege.Released = Math.Max(siege.Released, slot);
            // DefeatedSlots holds one bit per slot at position slot-1; slot 3 is 0b100.
            if ((siege.DefeatedSlots & (1 << (slot - 1))) != 0) continue;
            if (zdo.GetFloat(ZDOVars.s_health, 1f) > 0f)
            {
                // One living raider beyond IsolationRadius ends the siege as a loss.
                if (SiegeRules.HorizontalDistance(zdo.GetPosition(), siege.Center) > Settlement.IsolationRadius)
                {
                    leftArea = true;
                    break;
                }
                alive++;
            }
            else changed |= Deposit(slot, zdo.GetFloat(DamagePlayerKey), zdo.GetFloat(DamageAllKey));
        }
        if (leftArea)
        {
            Finish(false, "The attackers scattered. The siege is over.");
            return;
        }
        int waveSize = SiegeRules.WaveSize(siege.Difficulty, siege.Wave);
        // Every slot of the wave defeated: victory after the last wave, otherwise a repair
        // Breather with Wave already advanced and counters reset.
        if (siege.Fallen >= waveSize)
        {
            if (siege.Wave >= siege.Waves)
                Finish(true, null);
            else
            {
                _log.LogInfo($"Wave {siege.Wave} defeated. Repair break.");
                siege.Wave++;
                siege.Phase = Phase.Breather;
                siege.Seconds = siege.RepairSeconds;
                siege.Fallen = 0;
                siege.Released = 0;
                siege.DefeatedSlots = 0;
                Publish();
            }
            return;
        }
        // Wave timer ran out with raiders still standing.
        if (siege.Seconds <= 0f)
        {
            Finish(false, "The warband withdrew before the wave was defeated.");
            return;
        }
        // At most 5 spawns per tick, bounded by free alive capacity and unreleased slots;
        // AliveLimit 8, alive 6, wave size 12 and Released 9 give min(5, 2, 3) = 2.
        int release = Math.Min(5, Math.Min(siege.AliveLimit - alive, waveSize - siege.Released));
        if (release > 0)
            _settlement.ReadNearby(siege.Center);
        for (int i = 0; i < release; i++)
        {
            // Slots fill in order; a failed spawn stops this tick's batch and the same slot is
            // tried next tick.
            if (!SpawnRaider(siege.Released + 1)) break;
            siege.Released++;
            changed = true;
        }
        // changed also becomes true when a death is deposited. The 15-second withdrawal therefore
        // needs ticks with no spawn, no death and nobody alive.
        if (release > 0 && !changed && alive == 0)
        {
            _spawnBlockedFor += elapsed;
            if (_spawnBlockedFor >= 15f)
            {
                Finish(false, "The warband found no dry approach and withdrew.");
                return;
            }
        }
        else _spawnBlockedFor = 0f;
        // Otherwise the state is republished every 5 s so client timers stay current.
        if (changed || _lastTick >= _nextPublish) Publish();
    }

    /// <summary>
    /// Collects ZDOs from the sectors around the zone holding the center into _near and _far;
    /// callers then filter by the siege tags.
    /// </summary>
    private void ReadRaiders()
    {
        _near.Clear();
        _far.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Current.Center), new(4, 4, false), _near, _far);
    }

    /// <summary>
    /// Counts one death and returns true only when state changed. It rejects slots outside
    /// 1..Released or past the wave size, non-finite, negative or over-100000 totals, and player
    /// damage below 0 or above the total. A slot already set in DefeatedSlots is refused, so the
    /// scan, the server report and client RPCs can all report one death and it counts once.
    /// </summary>
    private bool Deposit(int slot, float playerDamage, float allDamage)
    {
        if (slot < 1 || slot > Current.Released || slot > SiegeRules.WaveSize(Current.Difficulty, Current.Wave) ||
            float.IsNaN(allDamage) || float.IsInfinity(allDamage) || allDamage < 0f || allDamage > 100000f ||
            float.IsNaN(playerDamage) || playerDamage < 0f || playerDamage > allDamage)
            return false;
        int bit = 1 << (slot - 1);
        if ((Current.DefeatedSlots & bit) != 0) return false;
        Current.DefeatedSlots |= bit;
        Current.Fallen++;
        Current.PlayerDamage += playerDamage;
        Current.TotalDamage += allDamage;
        return true;
    }

    /// <summary>
    /// Entry for raider deaths: untagged characters are ignored; the server tallies directly, a
    /// client sends the report and keeps it for resending for 20 s until acknowledged.
    /// </summary>
    internal void ReportDeath(ZDO raider)
    {
        if (!Ready || raider.GetLong(RaiderKey) == 0L)
            return;
        float playerDamage = raider.GetFloat(DamagePlayerKey);
        float allDamage = raider.GetFloat(DamageAllKey);
        if (ZNet.instance.IsServer())
        {
            TallyDeath(raider, playerDamage, allDamage);
            return;
        }
        // Field order must match the reads in ReceiveDeath.
        ZPackage payload = new();
        payload.Write(raider.GetLong(RaiderKey));
        payload.Write(raider.GetInt(WaveKey));
        payload.Write(raider.GetInt(SlotKey));
        payload.Write(raider.m_uid);
        payload.Write(playerDamage);
        payload.Write(allDamage);
        _pendingDeaths[raider.m_uid] = (payload, Time.unscaledTime + 20f);
        ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, payload);
    }

    private void ReceiveDeath(long sender, ZPackage payload)
    {
        // Only a server accepts reports, only from connected peers, and only with exactly the
        // payload size ReportDeath writes.
        if (!Ready || !ZNet.instance.IsServer() || payload is null || payload.Size() != 36 ||
            ZNet.instance.GetPeer(sender) is null)
            return;
        long id = payload.ReadLong();
        int wave = payload.ReadInt();
        int slot = payload.ReadInt();
        ZDOID raiderId = payload.ReadZDOID();
        var siege = Current;
        // Reports for another siege, wave or phase get no acknowledgement, so the client keeps
        // resending until its 20 s expiry.
        if (siege is null || siege.Id != id || siege.Wave != wave || siege.Phase != Phase.Assault) return;

        var raider = ZDOMan.instance.GetZDO(raiderId);
        // For a slot with no known raider, the live ZDO must exist and carry matching tags before
        // it is adopted.
        if (!_waveRaiders.TryGetValue(slot, out var expected))
        {
            if (raider is null || raider.GetLong(RaiderKey) != id || raider.GetInt(WaveKey) != wave || raider.GetInt(SlotKey) != slot)
                return;
            expected = raiderId;
            _waveRaiders[slot] = raiderId;
        }
        // A different raider for the slot, or a ZDO owned by someone other than the sender, is
        // refused.
        if (expected != raiderId || (raider is not null && raider.GetOwner() != sender))
            return;
        // The two floats are read in write order: player damage, then all damage.
        if (Deposit(slot, payload.ReadSingle(), payload.ReadSingle()))
            Publish();
        // Acknowledged even when the slot was already counted, which stops duplicates being
        // resent.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, AckRpc, raiderId);
    }

    private void ReceiveAcknowledgement(long sender, ZDOID id)
    {
        // Only a client honours acknowledgements, and only from the server peer.
        if (!ZNet.instance.IsServer() && sender == ZNet.instance.GetServerPeer()?.m_uid)
            _pendingDeaths.Remove(id);
    }

    /// <summary>
    /// Called each client tick: resends every unexpired report and drops expired ones; keys are
    /// copied first because entries are removed inside the loop.
    /// </summary>
    private void RetryDeathReports(float now)
    {
        _pendingIds.Clear();
        _pendingIds.AddRange(_pendingDeaths.Keys);
        foreach (var id in _pendingIds)
        {
            var pending = _pendingDeaths[id];
            if (now >= pending.Expires)
                _pendingDeaths.Remove(id);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, pending.Payload);
        }
    }

    /// <summary>
    /// Server-side death during Assault for the current siege and wave; the same Deposit checks
    /// apply.
    /// </summary>
    private void TallyDeath(ZDO raider, float player, float total)
    {
        if (Current is not { Phase: Phase.Assault } || raider.GetLong(RaiderKey) != Current.Id ||
            raider.GetInt(WaveKey) != Current.Wave)
            return;
        if (Deposit(raider.GetInt(SlotKey), player, total))
            Publish();
    }

    /// <summary>
    /// Tries up to 24 points in a ring 44 to 65 m from the center. The base bearing is Id mod 360
    /// plus 90° per wave, cycling every four waves, so Id mod 360 = 30 in wave 2 gives 120°.
    /// attempt / 6 is integer division: attempts 0–5 use the base quarter, 6–11 turn 90° further,
    /// and so on, each with ±29° jitter.
    /// </summary>
    private bool SpawnRaider(int slot)
    {
        var siege = Current;
        var zones = ZoneSystem.instance;
        var generator = WorldGenerator.instance;
        if (generator is null) return false;
        var prefab = RaiderPrefab(generator.GetBiome(siege.Center), siege.Wave, slot);
        if (prefab == null) return false;
        const float jitter = 29f;
        float sector = siege.Id % 360L + 90f * ((siege.Wave - 1) % 4);
        var players = ZNet.instance.GetAllCharacterZDOS();
        for (int attempt = 0; attempt < 24; attempt++)
        {
            // Each wave approaches from its own quarter of the compass.
            float bearing = (sector + attempt / 6 * 90f + UnityEngine.Random.Range(-jitter, jitter)) * Mathf.Deg2Rad;
            float distance = UnityEngine.Random.Range(44f, 65f);
            var point = siege.Center + new Vector3(Mathf.Sin(bearing), 0f, Mathf.Cos(bearing)) * distance;
            // Falls back to the generator's terrain height where GetGroundHeight fails.
            if (!zones.GetGroundHeight(point, out float height)) height = generator.GetHeight(point);
            // Rejects points less than 0.4 m above water level or more than 13 m above or below
            // the center.
            if (height < zones.m_waterLevel + 0.4f || Math.Abs(height - siege.Center.y) > 13f) continue;
            point.y = height + 0.35f;
            // Rejects lava, points within 4.5 m of a structure, slopes over 2.5 m across 2 m
            // toward +Z or +X, and points within 14 m of any character ZDO.
            if (ZoneSystem.IsLavaPreHeightmap(point, height) || _settlement.HasNearbyStructure(point, 4.5f)) continue;
            if (zones.GetGroundHeight(point + Vector3.forward * 2f, out float north) && Math.Abs(north - height) > 2.5f) continue;
            if (zones.GetGroundHeight(point + Vector3.right * 2f, out float east) && Math.Abs(east - height) > 2.5f) continue;
            if (players.Exists(player => SiegeRules.HorizontalDistance(player.GetPosition(), point) < 14f)) continue;

            var instance = UnityEngine.Object.Instantiate(prefab, point, Quaternion.LookRotation(siege.Center - point));
            // A prefab lacking a needed component is destroyed and the whole spawn fails rather
            // than trying other points.
            if (!instance.TryGetComponent<Character>(out var creature) ||
                !instance.TryGetComponent<ZNetView>(out var view) || !view.IsValid() ||
                !instance.TryGetComponent<MonsterAI>(out var ai))
            {
                if (instance != null) ZNetScene.instance.Destroy(instance);
                return false;
            }
            var zdo = view.GetZDO();
            zdo.Set(RaiderKey, siege.Id);
            zdo.Set(WaveKey, siege.Wave);
            zdo.Set(SlotKey, slot);
            // Recorded at once so ReceiveDeath can match a death reported before the next scan.
            _waveRaiders[slot] = zdo.m_uid;
            zdo.Persistent = true;
            creature.SetLevel(1);
            // Health is scaled by the multiplier with a floor of 10.
            creature.SetMaxHealth(Mathf.Max(10f, creature.GetMaxHealth() * siege.HealthMultiplier));
            instance.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
            // Raiders stay through daylight and are not sent to hunt players.
            ai.SetDespawnInDay(false);
            ai.SetHuntPlayer(false);
            ai.Alert();
            return true;
        }
        return false;
    }

    // Raiders suit the biome; later waves add heavier units in some biomes.
    // Greydwarves are the fallback.
    private static GameObject RaiderPrefab(Heightmap.Biome biome, int wave, int slot)
    {
        // From wave 2, every fifth slot is a veteran: slots 5 and 10 in a swamp become ranged
        // draugr. Unlisted biomes use every fourth slot instead.
        bool veteran = wave > 1 && slot % 5 == 0;
        string name = biome switch
        {
            Heightmap.Biome.Swamp => veteran ? "Draugr_Ranged" : "Draugr",
            Heightmap.Biome.Mountain => "Ulv",
            Heightmap.Biome.Plains => "Goblin",
            Heightmap.Biome.Mistlands => "Seeker",
            Heightmap.Biome.AshLands => veteran ? "Charred_Archer" : "Charred_Twitcher",
            Heightmap.Biome.DeepNorth => "Skeleton_NoArcher",
            _ => wave > 1 && slot % 4 == 0 ? "Skeleton_NoArcher" : "Greydwarf"
        };
        // A missing prefab name falls back to Greydwarf.
        return ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.GetPrefab("Greydwarf");
    }

    /// <summary>
    /// Moves to a 40 s Aftermath. Coins pay only on victory when EarnsCoins accepts the
    /// player-to-total damage split; FinalCoins -1 marks a loss and 0 a win without payout.
    /// </summary>
    private void Finish(bool victory, string reason)
    {
        var siege = Current;
        siege.Phase = Phase.Aftermath;
        siege.Seconds = 40f;
        siege.FinalCoins = victory && SiegeRules.EarnsCoins(siege.PlayerDamage, siege.TotalDamage) ? siege.RewardCoins : 0;
        if (!victory) siege.FinalCoins = -1;
        Publish();
        if (siege.FinalCoins > 0)
        {
            var coin = ZNetScene.instance.GetPrefab("Coins");
            var coinDrop = coin != null ? coin.GetComponent<ItemDrop>() : null;
            if (coinDrop == null)
            {
                siege.FinalCoins = 0;
            }
            else
            {
                // Coins drop 1.3 m above the center in stacks of the item's maximum size: 250
                // coins with a stack of 100 give 100, 100 and 50.
                int stack = Math.Max(1, coinDrop.m_itemData.m_shared.m_maxStackSize);
                for (int left = siege.FinalCoins; left > 0; left -= stack)
                    UnityEngine.Object.Instantiate(coin, siege.Center + Vector3.up * 1.3f, Quaternion.identity)
                        .GetComponent<ItemDrop>().SetStack(Math.Min(stack, left));
            }
        }
        // Republished so a payout dropped to 0 for a missing coin item reaches clients.
        Publish();
        RemoveRaiders();
        _log.LogInfo(reason ??
                     $"Siege held. Player damage {siege.PlayerDamage:F0}/{siege.TotalDamage:F0}. Coins: {siege.FinalCoins}.");
    }

    /// <summary>
    /// Removes every scanned raider of this siege, from any wave: takes ownership first, then
    /// destroys the live instance, or the ZDO itself when none is loaded.
    /// </summary>
    private void RemoveRaiders()
    {
        ReadRaiders();
        foreach (var zdo in _near)
        {
            if (zdo.GetLong(RaiderKey) != Current.Id) continue;
            zdo.SetOwner(ZDOMan.GetSessionID());
            var view = ZNetScene.instance.FindInstance(zdo);
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>
    /// Writes the "-" no-siege marker and caches it in _encoded so ReadState does not decode it
    /// again.
    /// </summary>
    private void Clear()
    {
        Current = null;
        _waveRaiders.Clear();
        _encoded = "-";
        ZoneSystem.instance.SetGlobalKey($"{StateKey} -");
    }

    /// <summary>
    /// Ends an active siege as a loss and clears it at once, skipping the Aftermath countdown; in
    /// Aftermath it only sweeps leftover raiders.
    /// </summary>
    internal string Stop()
    {
        if (Current is null) return "No siege is active.";
        if (Current.Phase != Phase.Aftermath) Finish(false, "Siege stopped by the host.");
        else RemoveRaiders();
        Clear();
        return "Siege ended.";
    }

    internal string Status()
    {
        var siege = Current;
        if (siege is null) return "No siege is active.";
        var goal = SiegeRules.Objective(siege.Difficulty, siege.Target, siege.Wave);
        return $"{siege.Difficulty} siege: {siege.Phase}, wave {siege.Wave}/{siege.Waves}, target {goal}. " +
               $"{siege.Fallen}/{SiegeRules.WaveSize(siege.Difficulty, siege.Wave)} defeated. {Mathf.CeilToInt(siege.Seconds)} seconds. " +
               $"{(EnvMan.IsNight() ? "Night" : "Day")}, weather {EnvMan.instance.GetCurrentEnvironment()?.m_name}.";
    }

    /// <summary>
    /// Decodes only when the key text changed, treating a missing key as "-". Decoded states always
    /// get NightOnly forced on. A server holding undecodable text other than "-" resets the key to
    /// "-".
    /// </summary>
    private void ReadState()
    {
        if (!ZoneSystem.instance.GetGlobalKey(StateKey, out var encoded)) encoded = "-";
        if (_encoded == encoded) return;
        _encoded = encoded;
        Current = SiegeState.Decode(encoded);
        if (Current is not null)
        {
            Current.NightOnly = true;
            return;
        }
        if (encoded != "-" && ZNet.instance.IsServer())
        {
            _log.LogWarning("Discarded invalid saved siege state. Orphaned raiders will be removed when loaded.");
            _encoded = "-";
            ZoneSystem.instance.SetGlobalKey($"{StateKey} -");
        }
    }

    /// <summary>
    /// Needs Current set. Stamps the server clock and pause flag, writes "StateKey encoded" into
    /// the global keys that clients read back in ReadState, and moves the periodic republish 5 s
    /// past the last tick.
    /// </summary>
    private void Publish()
    {
        Current.ClockAtWrite = ZNet.instance.GetTimeSeconds();
        Current.Paused = _paused;
        _nextPublish = _lastTick + 5f;
        _encoded = Current.Encode();
        ZoneSystem.instance.SetGlobalKey($"{StateKey} {_encoded}");
    }

    private static bool VanillaRaidClear()
    {
        // True when no vanilla random event runs, or when the event system is absent.
        return RandEventSystem.instance == null ||
               RandEventSystem.instance.GetCurrentRandomEvent() is null;
    }

    private static int ReadDay(string key, int fallback)
    {
        // Days are stored as invariant-culture integers; a missing or unparsable key yields
        // fallback.
        return ZoneSystem.instance.GetGlobalKey(key, out string value) &&
               int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day)
            ? day
            : fallback;
    }

    private static void SetDay(string key, int day)
    {
        ZoneSystem.instance.SetGlobalKey($"{key} {day.ToString(CultureInfo.InvariantCulture)}");
    }
}
