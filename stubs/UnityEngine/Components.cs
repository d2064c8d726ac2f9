// Stand-in for the Unity engine's built-in components and assets: rendering, physics, audio,
// particles and asset bundles. Nothing is drawn or heard; each keeps the state the code sets, a
// Rigidbody adds its forces to its velocity and moves each fixed step, and an AudioSource records
// what it played.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, Continuous }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopAction { None, Disable, Destroy }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Sprite : Object { }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Shader : Object
    {
        internal readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>
        {
            ["_Color"] = Color.white,
            ["_Cull"] = 2,
        };

        /// <summary>
        /// Always returns a new shader with the asked name, even a name no shader has; Unity
        /// returns null when no shader by that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties;

        public Material(Shader shader)
        {
            name = shader.name;
            m_properties = new Dictionary<string, object>(shader.m_defaults);
        }

        public Material(Material source)
        {
            name = source.name;
            doubleSidedGI = source.doubleSidedGI;
            m_properties = new Dictionary<string, object>(source.m_properties);
        }

        public bool doubleSidedGI { get; set; }

        public bool HasProperty(string property) => m_properties.ContainsKey(property);
        public void SetInt(string property, int value) => m_properties[property] = value;
        public int GetInt(string property) => m_properties.TryGetValue(property, out object v) && v is int i ? i : 0;
        public Color GetColor(string property) => m_properties.TryGetValue(property, out object v) && v is Color c ? c : default;
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];

        public bool enabled { get => m_enabled; set => m_enabled = value; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        /// <summary>
        /// Reading returns the shared material itself. Unity instead gives this renderer its own
        /// copy on first read and returns that copy.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        /// <summary>Reading gives copies of this renderer's materials; assigning applies them.</summary>
        public Material[] materials
        {
            // The copies are not stored back, so edits made through them never reach this
            // renderer. In Unity the copies become the renderer's materials.
            get => Array.ConvertAll(m_materials, m => m == null ? null : new Material(m));
            set => m_materials = value;
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);
    }

    public class Rigidbody : Component
    {
        private Vector3 m_velocity;
        [NonSerialized] private Vector3 m_acceleration;

        public float mass { get; set; } = 1f;
        /// <summary>
        /// drag and angularDrag are stored but never read, so they never slow the body as they do
        /// in Unity.
        /// </summary>
        public float drag { get; set; }
        public float angularDrag { get; set; }
        /// <summary>
        /// Nothing reads this flag, so a body never falls. In Unity, gravity acts on the body every
        /// physics step while the flag is true.
        /// </summary>
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 linearVelocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_acceleration += force / mass; break;
                case ForceMode.Acceleration: m_acceleration += force; break;
                case ForceMode.Impulse: m_velocity += force / mass; break;
                default: m_velocity += force; break;
            }
        }

        public void WakeUp() { }

        internal void Step(float dt)
        {
            if (isKinematic)
                return;
            m_velocity += m_acceleration * dt;
            m_acceleration = Vector3.zero;
            transform.position += m_velocity * dt;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>The stand-in's record of the clips this source has played.</summary>
        [NonSerialized] public readonly List<AudioClip> playedClips = new List<AudioClip>();

        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float pitch { get; set; } = 1f;

        /// <summary>
        /// Nothing sounds, and volumeScale is ignored; the clip is only recorded. Unity plays the
        /// clip scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => playedClips.Add(clip);

        /// <summary>Plays from a temporary "One shot audio" object that is removed again.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            go.AddComponent<AudioSource>().PlayOneShot(clip, volume);
            // Destroy is called straight after the clip is recorded. Unity keeps the object until
            // the clip has finished playing.
            Object.Destroy(go);
        }
    }

    public class ParticleSystemForceField : Behaviour { }

    public class ParticleSystem : Component
    {
        private bool m_loop = true;
        private bool m_playOnAwake = true;
        private ParticleSystemSimulationSpace m_simulationSpace;
        private ParticleSystemStopAction m_stopAction;
        private MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        private bool m_shapeEnabled = true;
        private Vector3 m_shapePosition;
        private bool m_emissionEnabled = true;
        private bool m_colorOverLifetimeEnabled;
        private MinMaxGradient m_colorOverLifetime = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        /// <summary>Nothing plays in the stand-in.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }

        public struct MinMaxGradient
        {
            private readonly Color m_color;

            public MinMaxGradient(Color color) { m_color = color; }

            /// <summary>
            /// Returns the one stored colour whatever time and lerpFactor are. In Unity, a gradient
            /// or two-colour mode gives results that vary with these arguments.
            /// </summary>
            public Color Evaluate(float time, float lerpFactor) => m_color;
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;

            internal MainModule(ParticleSystem system) { m_system = system; }

            public bool loop { get => m_system.m_loop; set => m_system.m_loop = value; }
            public bool playOnAwake { get => m_system.m_playOnAwake; set => m_system.m_playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_system.m_simulationSpace; set => m_system.m_simulationSpace = value; }
            public ParticleSystemStopAction stopAction { get => m_system.m_stopAction; set => m_system.m_stopAction = value; }
            public MinMaxGradient startColor { get => m_system.m_startColor; set => m_system.m_startColor = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;

            internal ShapeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_shapeEnabled; set => m_system.m_shapeEnabled = value; }
            public Vector3 position { get => m_system.m_shapePosition; set => m_system.m_shapePosition = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;

            internal EmissionModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;

            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_colorOverLifetimeEnabled; set => m_system.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
        }
    }

    /// <summary>
    /// Reads a placeholder bundle file: one asset path per line ('#' starts a comment). Each listed
    /// asset loads as a blank asset of the asked type; a model is an empty mesh with one material
    /// and a box collider.
    /// </summary>
    public class AssetBundle : Object
    {
        private static GameObject s_assetRoot;
        private readonly List<string> m_names = new List<string>();
        private readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string entry = line.Trim();
                if (entry.Length > 0 && !entry.StartsWith("#"))
                    bundle.m_names.Add(entry.ToLowerInvariant());
            }
            return bundle;
        }

        public string[] GetAllAssetNames() => m_names.ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.ToLowerInvariant();
            if (!m_names.Contains(name))
                return null;
            if (!m_loaded.TryGetValue(name, out Object asset) || !(asset is T))
                m_loaded[name] = asset = typeof(T) == typeof(GameObject) ? BlankModel(name) : (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = Path.GetFileNameWithoutExtension(name);
            return (T)asset;
        }

        private static GameObject BlankModel(string name)
        {
            if (s_assetRoot == null)
            {
                s_assetRoot = new GameObject("AssetBundle assets");
                s_assetRoot.SetActive(false);
            }
            var model = new GameObject(name);
            model.transform.SetParent(s_assetRoot.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            model.AddComponent<BoxCollider>();
            return model;
        }
    }
}
