// Stand-in for the game engine's rendering, audio and immediate-mode GUI: data holders only.
// GUI.Label keeps what the current frame drew, so a host can print the banner.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the first enabled camera on any object, ignoring tags. Unity returns only an
        /// enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.s_all.Select(go => go.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
    }

    public enum LightType { Spot, Point }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type;
        public float range, intensity;
        public Color color;
        public LightShadows shadows;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool allowOcclusionWhenDynamic;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Material sharedMaterial;
        public MaterialPropertyBlock propertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color;
    }

    public class LineRenderer : Renderer
    {
        public Color startColor, endColor;
        public float startWidth, endWidth;
        public int positionCount;
        public Vector3[] positions = new Vector3[0];
        public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();
    }

    public enum SpriteMeshType { FullRect }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Texture : Object { }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Trilinear }

    public class Texture2D(int width, int height, TextureFormat format, bool mipChain) : Texture
    {
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false);
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        private Color[] m_pixels;
        public void SetPixels(Color[] pixels) => m_pixels = (Color[])pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_pixels = null; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader. Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material(Shader shader) : Object
    {
        public Shader shader = shader;
        public int renderQueue;
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<string, object> values = new();
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public class AudioMixerGroup : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float[] data;
        public float length => frequency == 0 ? 0 : samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        /// <summary>
        /// Replaces the whole buffer and ignores offset. Unity writes the values starting at that
        /// sample offset.
        /// </summary>
        public void SetData(float[] values, int offset) => data = (float[])values.Clone();
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend, minDistance, maxDistance, dopplerLevel, volume;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying;
        public void Play() => isPlaying = true;
    }

    public enum EventType { Layout, Repaint }
    public class Event { public static Event current { get; } = new(); public EventType type; }
    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; normal = new() { textColor = other.normal.textColor }; }
    }

    public class GUISkin { public GUIStyle label = new(); }

    public static class GUI
    {
        /// <summary>The text labels drawn in the current frame's GUI pass.</summary>
        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Color color = Color.white;
        /// <summary>
        /// Draws nothing at all, while Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }
}
