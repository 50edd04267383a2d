// Stand-in for the engine's rendering types (UnityEngine): shaders, materials, textures, sprites,
// renderers, lights and particle systems. Nothing is drawn; each keeps the values set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>The shaders the game ships with.</summary>
        private static readonly string[] s_builtIn =
        {
            "Standard", "Sprites/Default", "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended"
        };
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (Array.IndexOf(s_builtIn, name) < 0) return null;
            if (!s_loaded.TryGetValue(name, out var shader)) s_loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            color = source.color;
            foreach (var t in source.m_textures) m_textures[t.Key] = t.Value;
        }

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var t) ? t : null;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// textureFormat and mipChain are ignored here. Unity uses them to set the texture's pixel
        /// format and whether it has mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable");
            if (colors.Length != width * height) throw new ArgumentException("SetPixels: wrong number of pixels");
            m_pixels = (Color[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Reads the image's size from a PNG header; anything else fails and leaves the texture as it was.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity's LoadImage also accepts JPG data and fills the texture with the decoded
            // pixels. Here a PNG only sets the size and leaves every pixel transparent black.
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++)
                if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            m_pixels = new Color[width * height];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set
            {
                if (sharedMaterials.Length == 0) sharedMaterials = new Material[1];
                sharedMaterials[0] = value;
            }
        }

        /// <summary>
        /// Here material returns the shared material itself, so changing it changes every renderer
        /// that shares it. In Unity, reading material first gives this renderer its own copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float sortingFudge;
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        private float m_duration = 5f, m_maxParticles = 1000, m_radius = 1f;
        private bool m_loop = true;
        private MinMaxCurve m_startLifetime = 5f, m_startSize = 1f, m_startSpeed = 5f, m_rateOverTime = 10f;
        private MinMaxGradient m_startColor = Color.white;
        private ParticleSystemSimulationSpace m_simulationSpace;
        private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        /// <summary>Writes through to its particle system, as the engine's modules do.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.m_duration; set => ps.m_duration = value; }
            public bool loop { get => ps.m_loop; set => ps.m_loop = value; }
            public MinMaxCurve startLifetime { get => ps.m_startLifetime; set => ps.m_startLifetime = value; }
            public MinMaxCurve startSize { get => ps.m_startSize; set => ps.m_startSize = value; }
            public MinMaxCurve startSpeed { get => ps.m_startSpeed; set => ps.m_startSpeed = value; }
            public int maxParticles { get => (int)ps.m_maxParticles; set => ps.m_maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m_simulationSpace; set => ps.m_simulationSpace = value; }
            public MinMaxGradient startColor { get => ps.m_startColor; set => ps.m_startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.m_rateOverTime; set => ps.m_rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemShapeType shapeType { get => ps.m_shapeType; set => ps.m_shapeType = value; }
            public float radius { get => ps.m_radius; set => ps.m_radius = value; }
        }
    }
}
