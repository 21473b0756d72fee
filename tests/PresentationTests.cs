/*
 * Checks what a player sees and hears. This covers the omen preview's banner, sprites, lightning
 * and thunder, the banner text in each siege phase, how a client corrects its timer, and that a
 * peer without graphics shows nothing. Output on screen is read from GUI.Drawn, which the GUI stub
 * fills each frame, and from the renderers, lights and audio sources left in the scene.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SiegeNights.Tests;

public class PresentationTests : WorldTest
{
    private static T[] Shown<T>() where T : Object => Object.FindObjectsOfType<T>();

    [Fact]
    public void TheOmenPreviewsTheWarningAndStormAlongTheLook()
    {
        Load();
        // A yaw of 90 degrees turns the player's forward direction from +z to +x, which is why the
        // flash appears at x 30 along the look.
        Player.m_localPlayer.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Engine.Frame(Step);
        Assert.Equal("20-second warning preview. Close the console and look toward the storm.", Run("siege omen"));
        Wait(3);
        // After 3 of the 20 seconds, the countdown shows 0:17.
        Assert.Equal(new[] { "SIEGE WARNING PREVIEW", "First wave in 0:17  ·  Prepare the defenses" }, GUI.Drawn);
        Assert.Equal(18, Shown<SpriteRenderer>().Length);
        Assert.Single(Shown<LineRenderer>());
        var flash = Assert.Single(Shown<Light>()).transform.position;
        Assert.Equal(new Vector3(30f, 54f, 0f), flash, (a, b) => Vector3.Distance(a, b) < .01f);
        var thunder = Shown<AudioSource>();
        Assert.Equal(3, thunder.Length);
        // Each thunder clip's length comes from its samples divided by its frequency, giving 4
        // seconds.
        Assert.All(thunder, sound => Assert.Equal(4f, sound.clip.length));
        Wait(18);
        // After 21 seconds the preview has ended and its banner and sprites are gone.
        Assert.Empty(GUI.Drawn);
        Assert.Empty(Shown<SpriteRenderer>());
    }

    [Fact]
    public void TheBannerFollowsEachPhaseWithinRange()
    {
        Load();
        Outpost();
        Run("tod 0.9");
        Run("siege test easy");
        Engine.Frame(Step);
        Assert.Equal("A WARBAND APPROACHES", GUI.Drawn[0]);
        Wait(22);
        Assert.Equal("DEFEND THE SETTLEMENT  ·  WAVE 1/3", GUI.Drawn[0]);
        Assert.Matches(@"^0/5 defeated  ·  Defenders  ·  \d:\d\d$", GUI.Drawn[1]);
        Player.m_localPlayer.transform.position += Vector3.up * 5000f;
        Engine.Frame(Step);
        // At 5000 up the player is out of range and the banner disappears. Standing 60 from the
        // center brings it back within a second.
        Assert.Empty(GUI.Drawn);
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, -60f);
        Wait(1);
        Assert.NotEmpty(GUI.Drawn);
        Strike(Player.m_localPlayer);
        Wait(2);
        Assert.Equal("REPAIR AND REGROUP", GUI.Drawn[0]);
        Run("tod 0.5");
        Wait(2);
        Assert.Equal(new[] { "THE WARBAND WITHDREW", "The remaining attackers have left" }, GUI.Drawn);
        Assert.Empty(Shown<SpriteRenderer>());
        Assert.Equal(new[] { "Wave 1 of 3. Stand your ground.", "Wave 1 of 3. Stand your ground.", "The assault breaks. You have a moment to repair and regroup.", "The warband has withdrawn." },
            MessageHud.instance.m_messages);
        Player.m_localPlayer.transform.position = new Vector3(0f, 32f, 300f);
        Engine.Frame(Step);
        // At 300 from the center, the aftermath banner is no longer drawn.
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void AClientMovesTheTimerOnBySixSecondsAtMost()
    {
        Load(server: false);
        // The state is written 100 seconds before it ends. At age 4 the timer shows 1:36, which is
        // 100 minus 4. At age 30 it shows 1:34, since only 6 seconds are taken off.
        foreach (var (age, shown) in new[] { (4.0, "1:36"), (30.0, "1:34") })
        {
            var state = new SiegeState { Id = 7L + (long)age, Phase = Phase.Breather, Center = new(0f, 32f, 10f), Wave = 2, Waves = 3, AliveLimit = 14, HealthMultiplier = .6f,
                Seconds = 100f, ClockAtWrite = ZNet.instance.GetTimeSeconds() - age };
            ZoneSystem.instance.SetGlobalKey("siegenights_event " + state.Encode());
            Wait(1);
            ZNet.instance.m_netTime = state.ClockAtWrite + age;
            Engine.Frame(Step);
            Assert.Equal($"Wave 2/3 approaches in {shown}", GUI.Drawn[1]);
        }
    }

    [Fact]
    public void AHeadlessPeerShowsNothing()
    {
        // Without graphics, omen is refused, and a full siege draws nothing and sends no messages.
        Load(graphics: false);
        Assert.Equal("Stand outdoors to preview the siege warning.", Run("siege omen"));
        Outpost();
        Run("tod 0.9");
        Run("siege test");
        Wait(25);
        Assert.Empty(GUI.Drawn);
        Assert.Empty(MessageHud.instance.m_messages);
    }
}
