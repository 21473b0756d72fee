// Stand-in for the survival game's world: zones and ground, global keys, day and weather, random
// events, biomes, the message display, the camera, the console, the prefab table, and the world
// start and stop that a host (the example or a test) calls. The platform's sign-in is a plain
// stand-in too (namespace Splatform).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs one world with fixed answers in place of the game's world: flat ground everywhere at
/// m_groundHeight, one biome for every point, clear weather, and random events on a plain timer.
/// Game.StartWorld creates every manager and its static instance directly, and Game.StopWorld
/// clears them. The keys, persistent objects and clock that StopWorld returns can be passed back to
/// StartWorld to reopen the same world.
/// </summary>
public enum GlobalKeys { EventRate }

public class Heightmap
{
    public enum Biome { Meadows, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    /// <summary>
    /// Every point gives the same biome here, m_biome, unlike the game, where the biome depends on
    /// the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
    public float GetHeight(Vector3 point) => ZoneSystem.instance.m_groundHeight;
}

/// <summary>Flat ground at m_groundHeight, water at m_waterLevel, zones of 64 m, and the world's global keys.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_groundHeight = 32f, m_waterLevel = 30f;
    private HashSet<string> m_globalKeys = new();
    private Dictionary<string, string> m_globalKeysValues = new();

    private void Awake() => instance = this;
    /// <summary>
    /// Ground is found at every point here, always at the same height, and the next two checks
    /// never report lava or a blocked spot; in the game these follow the terrain.
    /// </summary>
    public bool GetGroundHeight(Vector3 point, out float height) { height = m_groundHeight; return true; }
    public static bool IsLavaPreHeightmap(Vector3 point, float height) => false;
    public bool IsBlocked(Vector3 point) => false;
    public static Vector2i GetZone(Vector3 point) => new((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    public bool GetGlobalKey(string name, out string value) => m_globalKeysValues.TryGetValue(name.ToLowerInvariant(), out value);

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return GetGlobalKey(key.ToString(), out var text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public void SetGlobalKey(string keyAndValue) => GlobalKeyAdd(keyAndValue);

    /// <summary>Stores "key value" (lowercase) in the key set and the value under the key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GlobalKeyAdd(string keyStr)
    {
        var text = keyStr.ToLowerInvariant();
        var parts = text.Split(' ', 2);
        m_globalKeys.Add(text);
        m_globalKeysValues[parts[0]] = parts.Length > 1 ? parts[1] : "";
    }

    internal (HashSet<string>, Dictionary<string, string>) Keys
    {
        get => (new(m_globalKeys), new(m_globalKeysValues));
        set => (m_globalKeys, m_globalKeysValues) = value;
    }
}

public class EnvSetup { public string m_name; }

/// <summary>Day and night from the network clock, and the weather.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    public bool m_debugTimeOfDay;
    public float m_debugTime;
    public List<EnvSetup> m_environments = new() { new() { m_name = "Clear" }, new() { m_name = "ThunderStorm" } };

    private void Awake() => instance = this;
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec);
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec - GetDay());

    public static bool IsNight()
    {
        var fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetEnvironmentOverride() => null;

    public EnvSetup GetCurrentEnvironment()
    {
        var name = GetEnvironmentOverride() ?? "Clear";
        return m_environments.Find(e => e.m_name == name);
    }
}

public class RandomEvent
{
    public string m_name;
    public float m_duration = 60f, m_time;
}

/// <summary>Every m_eventInterval seconds, starts one of m_events near the local player; an event ends after its duration.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public readonly List<RandomEvent> m_events = new();
    public float m_eventInterval = 10f;
    private RandomEvent m_randomEvent;
    private float m_timer;
    private void Awake() => instance = this;

    private void Update()
    {
        if (m_randomEvent != null && (m_randomEvent.m_time += Time.deltaTime) >= m_randomEvent.m_duration) SetRandomEvent(null, Vector3.zero);
        // An event starts on every interval once none is running, with no chance roll or condition
        // check, unlike the game.
        if ((m_timer += Time.deltaTime) < m_eventInterval || m_randomEvent != null || m_events.Count == 0 || Player.m_localPlayer == null) return;
        m_timer = 0f;
        SetRandomEvent(m_events[UnityEngine.Random.Range(0, m_events.Count)], Player.m_localPlayer.transform.position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_time = 0f;
        m_randomEvent = ev;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
    public static MessageHud instance;
    public readonly List<string> m_messages = new();
    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        // Messages are only recorded and printed to the console here, not drawn on screen.
        m_messages.Add(text);
        Console.WriteLine($"[{type}] {text}");
    }
}

/// <summary>Looks the way the local player looks, from the player's head.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;

    private void LateUpdate()
    {
        if (Player.m_localPlayer == null) return;
        transform.SetPositionAndRotation(Player.m_localPlayer.transform.position + Vector3.up * 1.8f, Player.m_localPlayer.transform.rotation);
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs(string line, Terminal context)
    {
        public string[] Args { get; } = line.Split(' ');
        public Terminal Context { get; } = context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new();
    public static Terminal instance;
    public readonly List<string> m_lines = new();
    private bool m_cheat;

    static Terminal()
    {
        _ = new ConsoleCommand("devcommands", "Toggles the cheat commands", args =>
        {
            args.Context.m_cheat = !args.Context.m_cheat;
            args.Context.AddString($"Devcommands: {args.Context.m_cheat}");
        });
        _ = new ConsoleCommand("tod", "tod <0-1> fixes the time of day; any other value frees it", args =>
        {
            if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction)) return;
            EnvMan.instance.m_debugTimeOfDay = fraction is >= 0f and <= 1f;
            EnvMan.instance.m_debugTime = fraction;
            args.Context.AddString($"Setting time of day: {fraction}");
        });
    }

    private void Awake() => instance = this;
    public bool IsCheatsEnabled() => m_cheat;

    public void AddString(string text)
    {
        m_lines.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>The first word of the line picks the command.</summary>
    public void TryRunCommand(string line)
    {
        if (commands.TryGetValue(line.Split(' ')[0].ToLowerInvariant(), out var command)) command.Action(new ConsoleEventArgs(line, this));
        else AddString($"Unknown command: {line}");
    }
}

/// <summary>The host's part: starting and stopping a world, as the game does when a world loads or closes.</summary>
public static class Game
{
    public const long ServerId = 1L, ClientId = 2L;

    /// <summary>What a world keeps when it closes: its global keys, its persistent ZDOs and its clock.</summary>
    public sealed class SavedWorld
    {
        internal (HashSet<string>, Dictionary<string, string>) Keys;
        internal List<ZDO> Objects;
        internal double Time;
    }

    /// <summary>
    /// Starts a world hosted here (or joined as a client of peer ServerId), with the local player
    /// outdoors on flat, dry meadow ground at the origin facing north, on day 1 at .35 of the day.
    /// </summary>
    public static void StartWorld(bool server = true, bool localPlayer = true, bool graphics = true, SavedWorld saved = null)
    {
        SystemInfo.graphicsDeviceType = graphics ? UnityEngine.Rendering.GraphicsDeviceType.Vulkan : UnityEngine.Rendering.GraphicsDeviceType.Null;
        ZDOMan.instance = new ZDOMan(server ? ServerId : ClientId);
        ZRoutedRpc.instance = new ZRoutedRpc();
        WorldGenerator.instance = new WorldGenerator();
        var world = new GameObject("_GameMain");
        var net = world.AddComponent<ZNet>();
        net.m_isServer = server;
        if (!server) net.m_peers.Add(new ZNetPeer(ServerId, true));
        world.AddComponent<ZoneSystem>();
        var env = world.AddComponent<EnvMan>();
        net.m_netTime = saved?.Time ?? env.m_dayLengthSec * 1.35;
        if (saved != null) ZoneSystem.instance.Keys = saved.Keys;
        world.AddComponent<RandEventSystem>();
        world.AddComponent<MessageHud>();
        world.AddComponent<Terminal>();
        var scene = world.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(Prefabs());
        if (saved != null)
        {
            foreach (var zdo in saved.Objects) ZDOMan.instance.AddZDO(zdo);
            scene.CreateObjects();
        }
        if (localPlayer)
        {
            var player = UnityEngine.Object.Instantiate(scene.GetPrefab("Player"), new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f), Quaternion.identity);
            Player.m_localPlayer = player.GetComponent<Player>();
            Player.m_localPlayer.m_playerID = 1000L + ZDOMan.GetSessionID();
        }
        var camera = new GameObject("Main Camera");
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    /// <summary>Closes the world: every object of it is destroyed and every instance cleared.</summary>
    public static SavedWorld StopWorld()
    {
        var saved = ZDOMan.instance == null ? null : new SavedWorld
        {
            Keys = ZoneSystem.instance.Keys,
            Objects = ZDOMan.instance.m_objects.Values.Where(z => z.Persistent).ToList(),
            Time = ZNet.instance.GetTimeSeconds(),
        };
        Engine.UnloadScene();
        ZNet.instance = null; ZNetScene.instance = null; ZoneSystem.instance = null; EnvMan.instance = null;
        RandEventSystem.instance = null; MessageHud.instance = null; GameCamera.instance = null; Terminal.instance = null;
        ZDOMan.instance = null; ZRoutedRpc.instance = null; WorldGenerator.instance = null; Player.m_localPlayer = null;
        return saved;
    }

    private static GameObject Prefab(string name, bool persistent)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>().m_persistent = persistent;
        return prefab;
    }

    private static GameObject Item(string name, int stack)
    {
        var prefab = Prefab(name, true);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new() { m_name = name, m_maxStackSize = stack };
        return prefab;
    }

    private static IEnumerable<GameObject> Prefabs()
    {
        var player = Prefab("Player", false);
        var body = player.AddComponent<Player>();
        body.m_health = 5000f;
        yield return player;
        yield return Item("Coins", 100);
        foreach (var (name, baseArea) in new[] { ("wood_floor", false), ("woodwall", false), ("wood_gate", false), ("piece_workbench", true), ("bed", true), ("fire_pit", true) })
        {
            var piece = Prefab(name, true);
            piece.AddComponent<Piece>();
            piece.AddComponent<WearNTear>();
            piece.AddComponent<StaticTarget>();
            if (name == "wood_gate") piece.AddComponent<Door>();
            if (baseArea)
            {
                var area = new GameObject("PlayerBase");
                area.transform.SetParent(piece.transform);
                area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            }
            yield return piece;
        }
        foreach (var (name, faction, health) in new[] {
            ("Greydwarf", Faction.ForestMonsters, 40f), ("Skeleton_NoArcher", Faction.Undead, 40f), ("Draugr", Faction.Undead, 70f),
            ("Draugr_Ranged", Faction.Undead, 70f), ("Ulv", Faction.MountainMonsters, 80f), ("Goblin", Faction.PlainsMonsters, 70f),
            ("Seeker", Faction.MistlandsMonsters, 90f), ("Charred_Archer", Faction.Demon, 80f), ("Charred_Twitcher", Faction.Demon, 60f) })
        {
            var creature = Prefab(name, false);
            var character = creature.AddComponent<Character>();
            character.m_faction = faction;
            character.m_health = health;
            creature.AddComponent<MonsterAI>();
            var loot = Item("Trophy" + name, 20);
            creature.AddComponent<CharacterDrop>().m_drop = loot;
            yield return loot;
            yield return creature;
        }
    }
}

namespace Splatform
{
    public readonly struct PlatformUserID { }
    public class LocalUser { public PlatformUserID PlatformUserID { get; } = new(); }
    public class DistributionPlatform { public LocalUser LocalUser { get; } = new(); }
    public static class PlatformManager { public static DistributionPlatform DistributionPlatform { get; } = new(); }
}
