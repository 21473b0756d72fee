/*
 * Turns a siege state into what the local client sees and hears: a banner with the phase and a
 * countdown, a cloud storm with lightning and thunder on the side the siege comes from, and a
 * centre-screen message when the phase changes. Update takes the current state or null, fills in
 * the banner strings that DrawWarning later paints, and builds the storm on first use through
 * CreateStorm before Strike and DrawStorm move it. Preview puts in a local Warning state for
 * twenty seconds, and a real state, a scene change or the timeout ends it. StormActive is a static
 * flag that Update clears first and sets again only while the storm is shown. Dispose destroys the
 * Unity objects and assets made here.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using static SiegeNights.SiegeRules;

namespace SiegeNights;

internal sealed class SiegePresentation(ManualLogSource log) : IDisposable
{
    /// <summary>
    /// How long a preview lasts, in unscaled seconds.
    /// </summary>
    private const float PreviewSeconds = 20f;
    /// <summary>
    /// Cleared at the start of each Update, set true only on the path that shows the storm, and
    /// cleared by Dispose.
    /// </summary>
    internal static bool StormActive { get; private set; }
    private readonly ManualLogSource _log = log;
    /// <summary>
    /// _lastId, _lastPhase and _lastWave hold the last state shown, and a change in any of them
    /// runs the reset block in Update.
    /// </summary>
    private long _lastId;
    private Phase _lastPhase;
    private int _lastWave;
    /// <summary>
    /// _nextStrike is the unscaled time of the next scheduled strike; _strikeTime is the time of
    /// the last one, from which DrawStorm fades the flash and the bolt.
    /// </summary>
    private float _nextStrike, _strikeTime;
    /// <summary>
    /// Makes sure the extra strike in the last five seconds of a Warning phase fires only once per
    /// phase.
    /// </summary>
    private bool _finalStrike;
    private SiegeState? _preview;
    private ZNetScene? _previewWorld;
    private Vector3 _previewDirection;
    private float _previewUntil;
    private string? _warningTitle, _warningDetail;
    private GUIStyle? _titleStyle, _detailStyle;
    private GameObject? _storm;
    private Sprite? _sprite;
    private Texture2D? _texture;
    /// <summary>
    /// Eighteen cloud sprites, placed again every frame by DrawStorm.
    /// </summary>
    private readonly SpriteRenderer[] _clouds = new SpriteRenderer[18];
    private LineRenderer? _bolt;
    /// <summary>
    /// Nine bolt vertices: the two ends stay fixed and the seven inner points get jitter.
    /// </summary>
    private readonly Vector3[] _boltPoints = new Vector3[9];
    private Light? _flashLight;
    private Material? _boltMaterial;
    private AudioClip? _fallbackThunder;
    /// <summary>
    /// Quick strikes still due at the start of a Warning phase.
    /// </summary>
    private int _openingStrikes;


    /// <summary>
    /// The current tick count becomes the Id, so a preview always counts as a new siege in Update.
    /// The forward vector is flattened so the storm sits level; a straight-down forward normalizes
    /// to zero and puts the storm on the centre.
    /// </summary>
    internal void Preview(Vector3 center, Vector3 forward)
    {
        _preview = new() { Id = DateTime.UtcNow.Ticks, Phase = Phase.Warning, Wave = 1, Center = center };
        _previewUntil = Time.unscaledTime + PreviewSeconds;
        // The scene is remembered so that loading another world drops the preview.
        _previewWorld = ZNetScene.instance;
        forward.y = 0;
        _previewDirection = forward.normalized;
    }

    internal void Update(SiegeState? state)
    {
        var now = Time.unscaledTime;
        if (_preview is not null)
        {
            // A preview ends when the scene changes, its time runs out or a real state arrives.
            // Until then it stands in for the state, with its own countdown.
            if (_previewWorld != ZNetScene.instance || now >= _previewUntil || state is not null)
                _preview = null;
            else
            {
                _preview.Seconds = _previewUntil - now;
                state = _preview;
            }
        }
        _warningTitle = null;
        StormActive = false;
        // Everything is hidden with no local player, no state, the player indoors, or the player
        // more than 260 units from the centre on the ground plane. Zeroing _lastId makes the next
        // visible state run the reset block and Announce again.
        if (Player.m_localPlayer is not { } player || state is null || player.InInterior() || HorizontalDistance(player.transform.position, state.Center) > 260)
        {
            if (_storm is not null) _storm.SetActive(false);
            _lastId = 0;
            return;
        }
        if (_lastId != state.Id || _lastPhase != state.Phase || _lastWave != state.Wave)
        {
            _lastId = state.Id;
            _lastPhase = state.Phase;
            _lastWave = state.Wave;
            // A Warning phase gets three opening strikes, the first after 0.5 s. Other phases get
            // their first strike after 0.3 s. Negative infinity keeps the flash and the bolt off
            // until then.
            _nextStrike = now + (state.Phase == Phase.Warning ? 2.5f : 0.3f);
            _strikeTime = float.NegativeInfinity;
            _finalStrike = false;
            _openingStrikes = state.Phase == Phase.Warning ? 3 : 0;
            if (_openingStrikes > 0) _nextStrike = now + 0.5f;
            Announce(state);
        }

        var seconds = state.Seconds;
        // A non-server client takes off the network time that has passed since the state was
        // written, held to 0–6 s. Previews and paused sieges are left as they are.
        if (_preview is null && !state.Paused && ZNet.instance is { } network && !network.IsServer())
            seconds -= Mathf.Clamp((float)(network.GetTimeSeconds() - state.ClockAtWrite), 0, 6);
        // Rounds up and formats as m:ss, so 125.2 s gives 126 and "2:06".
        var remaining = Mathf.Max(0, Mathf.CeilToInt(seconds));
        var timer = $"{remaining / 60}:{remaining % 60:00}";
        switch (state.Phase)
        {
            case Phase.Warning:
                _warningTitle = _preview is not null ? "SIEGE WARNING PREVIEW" : "A WARBAND APPROACHES";
                // A countdown of zero on a night-only siege means the warband is waiting for
                // nightfall.
                _warningDetail = state.Paused ? "The warband waits for defenders to return" : remaining == 0 && state.NightOnly ? "The warband waits for nightfall" : $"First wave in {timer}  ·  Prepare the defenses";
                break;
            case Phase.Assault:
                _warningTitle = $"DEFEND THE SETTLEMENT  ·  WAVE {state.Wave}/{state.Waves}";
                // On Normal, wave 2 has WaveSize 3 + 3·2 = 9, so the text reads "n/9 defeated".
                _warningDetail = state.Paused ? "The siege waits for defenders to return" : $"{state.Fallen}/{WaveSize(state.Difficulty, state.Wave)} defeated  ·  {Objective(state.Difficulty, state.Target, state.Wave)}  ·  {timer}";
                break;
            case Phase.Breather:
                _warningTitle = "REPAIR AND REGROUP";
                _warningDetail = state.Paused ? "The siege waits for defenders to return" : $"Wave {state.Wave}/{state.Waves} approaches in {timer}";
                break;
            case Phase.Aftermath:
                _warningTitle = state.FinalCoins < 0 ? "THE WARBAND WITHDREW" : "THE SETTLEMENT HELD";
                // Positive FinalCoins means a payout and negative means a withdrawal. At zero, the
                // Test flag and RewardCoins choose the line.
                _warningDetail = state.FinalCoins > 0 ? $"{state.FinalCoins} shared coins await at the workbench" : state.FinalCoins < 0 ? "The remaining attackers have left" : state.Test && state.RewardCoins == 0 ? "Test complete  ·  Repair the defenses" : state.RewardCoins > 0 ? "The defenders needed to deal most of the damage to earn coins" : "Repair the defenses";
                break;
        }
        // Uses the game camera's Camera, or Camera.main if there is none. In Aftermath the storm
        // is hidden but the banner text set above still shows.
        var camera = GameCamera.instance is { } gameCamera ? gameCamera.GetComponent<Camera>() : Camera.main;
        if (camera == null || state.Phase == Phase.Aftermath)
        {
            if (_storm is not null) _storm.SetActive(false);
            return;
        }
        // Built only once. Unity's null check also treats a destroyed storm object as missing.
        if (_storm == null) CreateStorm();
        StormActive = true;
        _storm.SetActive(true);
        // The storm centre is 30 units from the siege centre, in the camera direction for a
        // preview or the approach direction otherwise.
        var direction = _preview is not null ? _previewDirection : ApproachDirection(state);
        var center = state.Center + direction * 30;
        // An extra strike in the last five seconds of the warning, whatever the schedule says.
        var finalStrikeDue = !_finalStrike && state.Phase == Phase.Warning && seconds > 0 && seconds <= 5;
        if (!state.Paused && (now >= _nextStrike || finalStrikeDue))
        {
            _finalStrike |= finalStrikeDue;
            if (_openingStrikes > 0) _openingStrikes--;
            // Opening strikes are 1.15 s apart, then 24 s apart in Warning and 35 s otherwise, so
            // a warning strikes at +0.5, +1.65 and +2.8 s and then at +26.8 s. A paused siege
            // never strikes.
            _nextStrike = now + (_openingStrikes > 0 ? 1.15f : state.Phase == Phase.Warning ? 24 : 35);
            Strike(state, center, direction, now);
        }
        DrawStorm(camera, center, now);
    }

    /// <summary>
    /// The angle is Id mod 360 degrees, turned 90° per wave and repeating every four waves. For
    /// example, 30 at wave 3 gives 210°. An angle of 0° points along +Z.
    /// </summary>
    private static Vector3 ApproachDirection(SiegeState state)
    {
        var angle = (state.Id % 360 + 90 * ((state.Wave - 1) % 4)) * Mathf.Deg2Rad;
        return new(Mathf.Sin(angle), 0, Mathf.Cos(angle));
    }

    /// <summary>
    /// Runs only when the Id, phase or wave changes. Warning only writes to the log, and the other
    /// phases show a centre message when a MessageHud exists.
    /// </summary>
    private void Announce(SiegeState state)
    {
        if (state.Phase == Phase.Warning)
        {
            _log.LogInfo(_preview is not null ? "Showing local siege warning preview." : "Showing siege warning effects.");
            return;
        }
        if (MessageHud.instance == null) return;
        var text = state.Phase switch
        {
            Phase.Assault => $"Wave {state.Wave} of {state.Waves}. {Objective(state.Difficulty, state.Target, state.Wave) switch { Objectives.Gates => "They are coming for the gates.", Objectives.Structures => "They are attacking the defenses.", _ => "Stand your ground." }}",
            Phase.Breather => "The assault breaks. You have a moment to repair and regroup.",
            Phase.Aftermath => state.FinalCoins > 0 ? $"The settlement held. Collect {state.FinalCoins} coins at the workbench." : state.FinalCoins < 0 ? "The warband has withdrawn." : state.Test && state.RewardCoins == 0 ? "The settlement held. Test siege complete." : state.RewardCoins == 0 ? "The settlement held." : "The settlement held. Defenders must deal most of the damage to earn the reward.",
            _ => null,
        };
        if (text is null) return;
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    internal void DrawWarning()
    {
        // Paints only in the Repaint event, and nothing while Update has left the title null.
        if (_warningTitle == null || Event.current.type != EventType.Repaint) return;
        // The styles are created here, inside a GUI call, because GUI.skin is read only during GUI
        // calls.
        _titleStyle ??= new(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = new(1, .75f, .37f) } };
        _detailStyle ??= new(_titleStyle) { fontStyle = FontStyle.Normal, normal = { textColor = new(.96f, .89f, .78f) } };
        // Scales with screen height against 1080, held to 0.72–2.2. A 1440-pixel-high screen gives
        // about 1.33 and a banner up to 693 pixels wide.
        var scale = Mathf.Clamp(Screen.height / 1080f, .72f, 2.2f);
        var width = Mathf.Min(Screen.width - 16, 520 * scale);
        var backdrop = new Rect((Screen.width - width) / 2, 84 * scale, width, 58 * scale);
        // The tint is put back so the labels and later GUI drawing are not darkened.
        var original = GUI.color;
        GUI.color = new(.065f, .05f, .045f, .9f);
        GUI.DrawTexture(backdrop, Texture2D.whiteTexture);
        GUI.color = original;
        _titleStyle.fontSize = Mathf.RoundToInt(21 * scale);
        _detailStyle.fontSize = Mathf.RoundToInt(15 * scale);
        GUI.Label(new(backdrop.x, backdrop.y + 4 * scale, width, 25 * scale), _warningTitle, _titleStyle);
        GUI.Label(new(backdrop.x, backdrop.y + 30 * scale, width, 23 * scale), _warningDetail, _detailStyle);
    }

    private void DrawStorm(Camera camera, Vector3 center, float now)
    {
        var rotation = camera.transform.rotation;
        var flash = now - _strikeTime;
        // The flash fades linearly to nothing over 0.55 s after a strike and drives a light of up
        // to intensity 5.
        var flashStrength = Mathf.Max(0, 1 - flash / .55f);
        _flashLight!.transform.position = center + Vector3.up * 22;
        _flashLight.enabled = flashStrength > 0;
        _flashLight.intensity = flashStrength * 5;
        for (int i = 0; i < _clouds.Length; i++)
        {
            // A 2.39996-radian step, the golden angle, spreads the clouds around the centre. Each
            // cloud turns slowly at one of three speeds, with radius 5–42 and height 14–49 taken
            // from the modular steps.
            var theta = i * 2.399963229728653f + now * (.023f + (i % 3) * .004f);
            var radius = 5 + ((i * 13) % 38);
            var height = 14 + ((i * 7) % 36);
            var offset = new Vector3(Mathf.Cos(theta) * radius, height, Mathf.Sin(theta) * radius);
            var cloud = _clouds[i];
            // Turned to the camera's rotation so each sprite faces the viewer.
            cloud.transform.SetPositionAndRotation(center + offset, rotation);
            cloud.transform.localScale = new(29 + ((i * 13) % 22), 16 + ((i * 5) % 15), 1);
            // Lightens the dark clouds while the flash lasts, by more for some clouds than others.
            var brightness = flashStrength * (.13f + (i % 4) * .04f);
            cloud.color = new(.045f + brightness, .051f + brightness, .075f + brightness, .77f);
        }
        if (_bolt == null) return;
        // The bolt shows for 0.26 s with a gap from 0.13 to 0.18 s, which makes it flicker. Its
        // alpha drops from 1 to 0.48, and the end of the line is dimmer.
        _bolt.enabled = flash < .26f && (flash < .13f || flash > .18f);
        if (_bolt.enabled)
        {
            var strength = Mathf.Clamp01(1 - flash * 2);
            var color = new Color(.78f, .86f, 1, strength);
            _bolt.startColor = color;
            _bolt.endColor = new(color.r, color.g, color.b, color.a * .65f);
        }
    }

    private void Strike(SiegeState state, Vector3 center, Vector3 approach, float now)
    {
        _strikeTime = now;
        var side = Vector3.Cross(Vector3.up, approach);
        // The impact point is 31 units beyond the storm centre along the approach, up to 12 units
        // to either side. It sits 2 units above the ground, or 2 above the siege centre when no
        // ground height is found.
        var impact = center + approach * 31 + side * UnityEngine.Random.Range(-12f, 12f);
        impact.y = state.Center.y + 2;
        if (ZoneSystem.instance.GetGroundHeight(impact, out var ground)) impact.y = ground + 2;
        if (_bolt != null)
        {
            var start = center + Vector3.up * 42;
            for (int i = 0; i < _boltPoints.Length; i++)
            {
                // Spaces the points evenly in eighths from 42 units above the storm centre down to
                // the impact point. The inner points move sideways by up to 7 units.
                var fraction = i / (float)(_boltPoints.Length - 1);
                var jitter = i == 0 || i == _boltPoints.Length - 1 ? Vector3.zero : side * UnityEngine.Random.Range(-7f, 7f);
                _boltPoints[i] = Vector3.Lerp(start, impact, fraction) + jitter;
            }
            _bolt.SetPositions(_boltPoints);
        }
        PlayThunder(center + Vector3.up * 14);
    }

    private void PlayThunder(Vector3 position)
    {
        // Uses a random clip from the game's thunder prefab, or that prefab's AudioSource clip, or
        // a rumble built once and kept in _fallbackThunder.
        var prefab = ZNetScene.instance?.GetPrefab("sfx_thunder");
        var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>(true) : null;
        var clips = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true)?.m_audioClips : null;
        var clip = clips is { Length: > 0 } ? clips[UnityEngine.Random.Range(0, clips.Length)] : source?.clip;
        clip ??= _fallbackThunder ??= CreateRumble();
        var gameObject = new GameObject("Siege warning thunder");
        // A short-lived emitter under the storm, so Dispose also removes one that is still
        // playing. It is destroyed one second after the clip ends.
        gameObject.transform.SetParent(_storm!.transform);
        gameObject.transform.position = position;
        var audio = gameObject.AddComponent<AudioSource>();
        // Uses the prefab's mixer group when a source was found.
        audio.outputAudioMixerGroup = source?.outputAudioMixerGroup;
        audio.clip = clip;
        audio.spatialBlend = .8f;
        // Linear falloff from 75 to 260 units, the same limit at which Update hides the storm.
        audio.minDistance = 75;
        audio.maxDistance = 260;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.dopplerLevel = 0;
        audio.volume = .72f;
        audio.Play();
        UnityEngine.Object.Destroy(gameObject, clip.length + 1);
    }

    /// <summary>
    /// Makes four seconds of mono sound at 22050 Hz from noise with a fixed seed, so every call
    /// gives the same sound.
    /// </summary>
    private static AudioClip CreateRumble()
    {
        const int rate = 22050;
        var samples = new float[rate * 4];
        var random = new System.Random(173);
        float low = 0, rumble = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            var t = i / (float)rate;
            var noise = (float)(random.NextDouble() * 2 - 1);
            // Two low-pass filters on the same noise: a heavy one for the deep body and a lighter
            // one for the sharp crack.
            low += (noise - low) * .019f;
            rumble += (noise - rumble) * .2f;
            // A 1/75 s attack, a body that decays with a second swell after 0.55 s, and a crack
            // that dies away fast.
            var attack = Mathf.Min(1, t * 75);
            var delayed = Mathf.Max(0, t - .55f);
            var bodyEnvelope = Mathf.Exp(-t * 1.55f) + .45f * Mathf.Sin(delayed * 3) * Mathf.Exp(-delayed * 1.7f);
            var body = (3.6f * low + .13f * Mathf.Sin(t * 283 + Mathf.Sin(t * 21))) * bodyEnvelope;
            var fracture = .52f * rumble * Mathf.Exp(-t * 13);
            // The last factor fades out over the final half second, and the result is clamped to
            // −1..1.
            samples[i] = Mathf.Clamp((body + fracture) * attack * Mathf.Clamp01((4 - t) * 2), -1, 1);
        }
        var clip = AudioClip.Create("Siege thunder rumble", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Builds a white 128×128 cloud texture whose alpha is a radial falloff times two layers of
    /// Perlin noise, so each SpriteRenderer colour tints it.
    /// </summary>
    private void CreateStorm()
    {
        const int size = 128;
        _texture = new(size, size, TextureFormat.RGBA32, true) { name = "Siege storm cloud", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
        var image = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            var v = y / (float)(size - 1);
            for (int x = 0; x < size; x++)
            {
                var u = x / (float)(size - 1);
                var centre = new Vector2(u * 2 - 1, v * 2 - 1);
                var distance = centre.magnitude;
                var puffs = Mathf.PerlinNoise(u * 4 + 21.3f, v * 4 + 17.8f);
                var wisps = Mathf.PerlinNoise(u * 10 + 2, v * 10 + 9);
                // Full alpha out to a radius of about 0.71, falling to zero at the rim.
                var edge = Mathf.Clamp01((1 - distance) * 3.4f);
                var density = Mathf.Clamp01((puffs * .78f + wisps * .22f - .19f) * 2.6f);
                image[y * size + x] = new(1, 1, 1, edge * density);
            }
        }
        _texture.SetPixels(image);
        // Builds the mipmaps and drops the CPU-side pixel copy.
        _texture.Apply(true, true);
        // With pixels-per-unit equal to the size, the sprite is one unit across and DrawStorm's
        // localScale gives its size in the world.
        _sprite = Sprite.Create(_texture, new(0, 0, size, size), new(.5f, .5f), size, 0, SpriteMeshType.FullRect);
        _storm = new("Siege storm");
        // Kept across scene loads; Update hides it rather than destroying it.
        UnityEngine.Object.DontDestroyOnLoad(_storm);
        var lightObject = new GameObject("Siege lightning flash");
        lightObject.transform.SetParent(_storm.transform);
        _flashLight = lightObject.AddComponent<Light>();
        _flashLight.type = LightType.Point;
        _flashLight.range = 110;
        _flashLight.color = new(.78f, .85f, 1);
        _flashLight.shadows = LightShadows.None;
        _flashLight.enabled = false;
        for (int i = 0; i < _clouds.Length; i++)
        {
            var gameObject = new GameObject("Siege storm cloud");
            gameObject.transform.SetParent(_storm.transform);
            var renderer = gameObject.AddComponent<SpriteRenderer>();
            renderer.sprite = _sprite;
            renderer.allowOcclusionWhenDynamic = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _clouds[i] = renderer;
        }
        // The bolt needs this shader. Without it _bolt stays null, and Strike and DrawStorm skip
        // the bolt.
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            _log.LogWarning("Storm lightning shader unavailable. Clouds and thunder are still active.");
            return;
        }
        var boltObject = new GameObject("Siege storm lightning");
        boltObject.transform.SetParent(_storm.transform);
        _bolt = boltObject.AddComponent<LineRenderer>();
        // Queue 3020 draws the bolt after the default transparent queue of 3000.
        _boltMaterial = new(shader) { renderQueue = 3020 };
        _bolt.sharedMaterial = _boltMaterial;
        // Sets a white texture, a white tint and a flip of one, which the sprite shader reads, so
        // the line colours alone decide how the bolt looks.
        var properties = new MaterialPropertyBlock();
        properties.SetTexture("_MainTex", Texture2D.whiteTexture);
        properties.SetColor("_RendererColor", Color.white);
        properties.SetVector("_Flip", Vector4.one);
        _bolt.SetPropertyBlock(properties);
        _bolt.positionCount = _boltPoints.Length;
        _bolt.startWidth = .36f;
        _bolt.endWidth = .09f;
        _bolt.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _bolt.allowOcclusionWhenDynamic = false;
        _bolt.enabled = false;
    }
    /// <summary>
    /// The light, clouds, bolt and any thunder emitters are children of _storm and go with it. The
    /// runtime assets are destroyed one by one.
    /// </summary>
    public void Dispose()
    {
        StormActive = false;
        UnityEngine.Object.Destroy(_storm);
        UnityEngine.Object.Destroy(_boltMaterial);
        UnityEngine.Object.Destroy(_sprite);
        UnityEngine.Object.Destroy(_texture);
        UnityEngine.Object.Destroy(_fallbackThunder);
    }
}
