// The start: does the game's part and no more. It loads the plug-in as the mod loader does, starts
// a world hosted here with the local player outdoors, then reads lines from standard input until
// its end or "quit": game console commands, "wait <seconds>" (frames for that much game time) and
// "attack" (the local player's swing at every creature within reach).
using System;
using System.Globalization;
using System.Linq;
using SiegeNights;
using UnityEngine;

const float Step = 1f / 32f, Reach = 4f, SwingDamage = 30f;

var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<SiegePlugin>();
Game.StartWorld();
Engine.Frame(Step);

while (Console.ReadLine() is { } input && input.Trim() != "quit")
{
    var line = input.Trim();
    if (line.Length == 0) continue;
    Console.WriteLine($"> {line}");
    var words = line.Split(' ');
    if (words[0] == "wait" && words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        for (int frame = 0; frame < Math.Round(seconds / Step); frame++) Engine.Frame(Step);
    else
    {
        if (words[0] == "attack") Attack();
        else Terminal.instance.TryRunCommand(line);
        Engine.Frame(Step);
    }
    if (GUI.Drawn.Count > 0) Console.WriteLine($"[Banner] {string.Join("  |  ", GUI.Drawn)}");
}

static void Attack()
{
    var player = Player.m_localPlayer;
    var struck = UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c != player && Vector3.Distance(c.transform.position, player.transform.position) <= Reach).ToList();
    foreach (var creature in struck) creature.Damage(new HitData { m_damage = new() { m_damage = SwingDamage }, m_attacker = player });
    Console.WriteLine($"You swing and hit {struck.Count}.");
}
