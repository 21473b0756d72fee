using System;
using System.IO;
using System.Linq;
using BepInEx;
using SiegeNights;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SiegeNights.Tests;

/// <summary>
/// Loads the plug-in as the mod loader does and starts a world as the example does, with the
/// settings under a temporary root and the printed lines captured; Dispose closes both.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected const float Step = 1f / 32f;
    protected readonly StringWriter Output = new();
    protected readonly string Root = Directory.CreateTempSubdirectory().FullName;
    private readonly TextWriter _console = Console.Out;
    private GameObject _loader;

    protected WorldTest()
    {
        Console.SetOut(Output);
        Paths.GameRootPath = Root;
    }

    protected string SettingsFile => Path.Combine(Paths.ConfigPath, "nightwarden.valheim.siegenights.cfg");

    protected void Load(bool server = true, bool player = true, bool graphics = true)
    {
        _loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(_loader);
        _loader.AddComponent<SiegePlugin>();
        Game.StartWorld(server, player, graphics);
        Engine.Frame(Step);
    }

    /// <summary>Sends a console line and returns the console's reply.</summary>
    protected static string Run(string line)
    {
        Terminal.instance.TryRunCommand(line);
        return Terminal.instance.m_lines.Last();
    }

    /// <summary>Closes the world and loads it again with what it saved.</summary>
    protected static void Reload()
    {
        var saved = Game.StopWorld();
        Game.StartWorld(saved: saved);
        Wait(1.5f);
    }

    /// <summary>Builds the free test outpost ahead of the local player.</summary>
    protected static string Outpost()
    {
        if (!Terminal.instance.IsCheatsEnabled()) Run("devcommands");
        return Run("siege outpost");
    }

    /// <summary>Writes settings before the plug-in loads, or before "siege reload".</summary>
    protected void Settings(string section, params string[] lines)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.AppendAllLines(SettingsFile, new[] { $"[{section}]" }.Concat(lines));
    }

    /// <summary>The living raiders, with their networked data.</summary>
    protected static Character[] Raiders => Character.s_characters.Where(c => RaiderCombat.Data(c)?.GetLong("siegenights_raider") > 0).ToArray();

    /// <summary>Places a creature of the prefab table, tagged as a raider of the given siege unless 0.</summary>
    protected static Character Spawn(string prefab, Vector3 position, long siege = 0L)
    {
        var creature = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<Character>();
        if (siege != 0L) RaiderCombat.Data(creature).Set("siegenights_raider", siege);
        return creature;
    }

    /// <summary>Hits every living raider once.</summary>
    protected static void Strike(Character attacker, float damage = 100f)
    {
        foreach (var raider in Raiders) raider.Damage(new HitData { m_damage = new() { m_damage = damage }, m_attacker = attacker });
    }

    protected static void Wait(float seconds)
    {
        for (int frame = 0; frame < Math.Round(seconds / Step); frame++) Engine.Frame(Step);
    }

    public void Dispose()
    {
        Game.StopWorld();
        UnityEngine.Object.Destroy(_loader);
        Console.SetOut(_console);
        Directory.Delete(Root, true);
    }
}
