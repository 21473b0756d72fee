/*
 * Hosts the siege director in the game loop. Awake builds it from the config and installs
 * RaiderCombat's Harmony patches, Update ticks it about once per unscaled second, and LateUpdate
 * and OnGUI drive the on-screen presentation from its current state. A "siege" console command
 * routes subcommands to the director: anyone may ask for status or preview the warning, while the
 * other subcommands need the server.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SiegeNights;

[BepInPlugin("nightwarden.valheim.siegenights", "Siege Nights", Version)]
public sealed class SiegePlugin : BaseUnityPlugin
{
    public const string Version = "0.2.1";

    /// <summary>
    /// Static so other code can reach the director; null after a failed install or on destroy,
    /// which Update and LateUpdate check.
    /// </summary>
    internal static SiegeDirector Director;
    private SiegePresentation _presentation;
    private Harmony _harmony;
    private float _nextTick;
    internal static SiegeState Current => Director?.Current;

    private void Awake()
    {
        Director = new(new(Config), Logger);
        _harmony = new("nightwarden.valheim.siegenights");
        // If patching throws, applied patches are removed, the director dropped and the component
        // disabled before the error is rethrown.
        try
        {
            RaiderCombat.Install(_harmony);
        }
        catch
        {
            _harmony.UnpatchAll(_harmony.Id);
            Director = null;
            enabled = false;
            throw;
        }
        _ = new Terminal.ConsoleCommand("siege",
            "Siege Nights: status, check, outpost, omen, start, test [easy|normal|hard], reload, stop",
            (Terminal.ConsoleEventArgs args) => args.Context.AddString(RunCommand(args)));
        Logger.LogInfo($"Siege Nights {Version} loaded");
    }

    private string RunCommand(Terminal.ConsoleEventArgs args)
    {
        if (!Director.Ready) return "Enter a world first.";
        // No argument means status.
        string action = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
        if (action == "status") return Director.Status();
        if (action == "omen")
        {
            var player = Player.m_localPlayer;
            if (_presentation is null || player == null || player.InInterior())
                return "Stand outdoors to preview the siege warning.";
            if (Current is not null) return "A siege is already active.";
            var camera = GameCamera.instance;
            var look = camera != null ? camera.transform.forward : player.transform.forward;
            _presentation.Preview(player.transform.position, look);
            return "20-second warning preview. Close the console and look toward the storm.";
        }
        // Everything below changes world state and needs the server.
        if (!ZNet.instance.IsServer()) return "The world host can run this command.";
        if (action == "stop") return Director.Stop();
        if (action == "reload")
        {
            Config.Reload();
            return
                $"Settings reloaded. Next siege: {Director.Rules.Difficulty.Value}, {Director.Rules.Target.Value}, " +
                $"{SiegeRules.WaveCount(Director.Rules.Difficulty.Value, Director.Rules.MaxWaves.Value)} waves.";
        }

        var local = Player.m_localPlayer;
        if (local == null) return "Stand at the settlement in a locally hosted world.";
        if (action == "check") return Director.Check(local.transform.position);
        if (action == "outpost")
        {
            if (!args.Context.IsCheatsEnabled())
                return "Enable devcommands in your test world to build a free outpost.";
            if (Current is not null) return "End the current siege before building a test outpost.";
            return TestOutpost.Build(local);
        }
        if (action == "test" || action == "start")
        {
            var difficulty = Director.Rules.Difficulty.Value;
            // Enum.TryParse also accepts numeric text, so IsDefined rejects a number that names no
            // Difficulty, such as "7".
            if (args.Length > 2 &&
                (!System.Enum.TryParse(args[2], true, out difficulty) ||
                 !System.Enum.IsDefined(typeof(Difficulty), difficulty)))
                return "Usage: siege start|test [easy|normal|hard]";
            return Director.Start(local.transform.position, difficulty, action == "test");
        }
        return "Usage: siege status | check | outpost | omen | start/test [easy|normal|hard] | reload | stop";
    }

    private void Update()
    {
        if (Director is null) return;
        float now = Time.unscaledTime;
        // Ticks use unscaled time, so the director keeps running while timeScale is 0 and decides
        // itself what to pause.
        if (now < _nextTick) return;
        _nextTick = now + 1f;
        Director.Tick(now);
    }

    private void LateUpdate()
    {
        if (Director is null) return;
        // Skipped on headless servers without a graphics device; the presentation is created
        // lazily on the first rendered frame.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        _presentation ??= new(Logger);
        _presentation.Update(Current);
    }

    private void OnGUI() => _presentation?.DrawWarning();

    private void OnDestroy()
    {
        _presentation?.Dispose();
        _harmony?.UnpatchAll(_harmony.Id);
        Director = null;
    }
}
