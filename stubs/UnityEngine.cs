// Stand-in for the Unity engine, which no registry here serves: only the types and members that
// MyFoothold, the example host and the tests call, with Unity's names and meanings. It holds one world
// per process and draws nothing; Time.RunFrame and Input.PressKey, found only here, drive its frames
// and keys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        /// <summary>
        /// A zero vector gives NaN components here; Unity returns zero for a vector this short.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        // The angle between two directions in degrees, 0 to 180.
        public static float Angle(Vector3 from, Vector3 to)
        {
            // Two zero vectors give NaN here; Unity returns 0.
            float cosine = Dot(from, to) / (from.magnitude * to.magnitude);
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, cosine))) * 180.0 / Math.PI);
        }
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3Int
    {
        public int x;
        public int y;
        public int z;

        public Vector3Int(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3Int zero => new Vector3Int(0, 0, 0);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        // Math.Round rounds halves to even, as Unity's RoundToInt does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }

    public struct LayerMask
    {
        private int _mask;

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }

    public enum KeyCode
    {
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0
    }

    public enum ParticleSystemSimulationSpace
    {
        World = 1
    }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object x, Object y) => !(IsAlive(x) || IsAlive(y)) || ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroyed at once in this stub; Unity destroys the object after the current frame's
        /// Update.
        /// </summary>
        public static void Destroy(Object obj) => obj?.MarkDestroyed();

        public static void DontDestroyOnLoad(Object target)
        {
            (target as GameObject ?? ((Component)target).gameObject).KeptOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.SelectMany(gameObject => gameObject.Components).OfType<T>().ToArray();

        internal virtual void MarkDestroyed() => _destroyed = true;

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
    }

    public sealed class GameObject : Object
    {
        // Every live object of the one world, in the order they were made.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }

        /// <summary>
        /// Only Awake is sent here, with Update sent each frame; Unity also calls OnEnable, and
        /// Start before the first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            // Unity adds the renderer along with a particle system.
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            (component as MonoBehaviour)?.SendEngineMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // Children go along with their parent.
        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            Live.Remove(this);
            foreach (var component in Components) component.MarkDestroyed();
            foreach (var child in transform.Children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        // The world position; a parent moves none of its children here.
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }

        public void SetParent(Transform parent)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private int _yieldFrame;
        private double _resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Finished { get; set; }

        // Runs the routine to its next yield and notes when it may go on.
        internal void Step()
        {
            if (!_routine.MoveNext())
            {
                Finished = true;
                return;
            }

            _yieldFrame = Time.FrameCount;
            _resumeTime = _routine.Current is WaitForSeconds wait ? Time.Now + wait.Seconds : 0.0;
        }

        // null waits for the next frame, WaitForSeconds for game time, a Coroutine for its end; a
        // coroutine ends with the behaviour that runs it.
        internal void ResumeIfDue()
        {
            if (Finished) return;
            if (_owner == null)
                Finished = true;
            else if (Time.FrameCount > _yieldFrame && Time.Now >= _resumeTime
                     && !(_routine.Current is Coroutine inner && !inner.Finished))
                Step();
        }
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        // Runs at once up to the routine's first yield, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Coroutines that this one started go on running, as in Unity.
        public void StopCoroutine(Coroutine routine)
        {
            routine.Finished = true;
        }

        internal void SendEngineMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, null);
        }

        // A frame's order: Update on each live behaviour, then the coroutines that are due.
        internal static void RunFrame()
        {
            foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
                if (behaviour != null) behaviour.SendEngineMessage("Update");
            foreach (var coroutine in Running.ToArray()) coroutine.ResumeIfDue();
            Running.RemoveAll(coroutine => coroutine.Finished);
        }
    }

    public static class Time
    {
        internal static int FrameCount;
        internal static double Now;

        public static float deltaTime { get; private set; }

        // Stand-in only: runs one frame of the given length, as the engine's player loop would.
        public static void RunFrame(float seconds)
        {
            FrameCount++;
            deltaTime = seconds;
            Now += seconds;
            Input.BeginFrame();
            MonoBehaviour.RunFrame();
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        // Stand-in only: presses a key, so that GetKeyDown sees it in the next frame alone.
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    public sealed class Camera : Component
    {
        // The first live camera stands for the one tagged MainCamera.
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider collider;
    }

    public class Collider : Component
    {
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; }
        public int[] triangles { get; set; }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        // The nearest triangle the ray meets within maxDistance, either side; the mesh stands at its
        // object's position.
        internal bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            float nearest = maxDistance;
            Vector3[] vertices = sharedMesh.vertices;
            int[] triangles = sharedMesh.triangles;
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]] + transform.position;
                Vector3 b = vertices[triangles[i + 1]] + transform.position;
                Vector3 c = vertices[triangles[i + 2]] + transform.position;
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                float facing = Vector3.Dot(normal, direction);
                float distance = Vector3.Dot(a - origin, normal) / facing;
                if (!(distance >= 0f && distance <= nearest)) continue;

                Vector3 point = origin + direction * distance;
                // The point is inside when it lies on the inner side of all three edges.
                if (Vector3.Dot(Vector3.Cross(b - a, point - a), normal) < 0f
                    || Vector3.Dot(Vector3.Cross(c - b, point - b), normal) < 0f
                    || Vector3.Dot(Vector3.Cross(a - c, point - c), normal) < 0f) continue;

                nearest = distance;
                hit = new RaycastHit { point = point, normal = facing > 0f ? normal * -1f : normal, collider = this };
            }

            return hit.collider != null;
        }
    }

    public static class Physics
    {
        // One hit for each collider on a layer in the mask that the ray meets, up to the array's length.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only mesh colliders are tested, and queryTriggerInteraction is ignored. Back faces
            // are hit, while Unity misses them by default.
            int count = 0;
            foreach (var collider in Object.FindObjectsOfType<MeshCollider>())
            {
                if (count == results.Length) break;
                if ((layerMask & (1 << collider.gameObject.layer)) != 0
                    && collider.Raycast(origin, direction.normalized, maxDistance, out results[count]))
                    count++;
            }

            return count;
        }
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Particles are only those given to SetParticles. Nothing is emitted, moved or aged,
        /// whatever the modules are set to, unlike Unity.
        /// </summary>
        private Particle[] _particles = new Particle[0];
        private bool _emissionEnabled = true;
        private ParticleSystemSimulationSpace _simulationSpace;
        private bool _loop = true;
        private bool _playOnAwake = true;
        private int _maxParticles = 1000;
        private bool _colorOverLifetimeEnabled;

        public struct Particle
        {
            public Vector3 position;
            public Color startColor;
            public float startSize;
            public float remainingLifetime;
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;
            internal EmissionModule(ParticleSystem system) => _system = system;

            public bool enabled { get => _system._emissionEnabled; set => _system._emissionEnabled = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) => _system = system;

            public ParticleSystemSimulationSpace simulationSpace { get => _system._simulationSpace; set => _system._simulationSpace = value; }
            public bool loop { get => _system._loop; set => _system._loop = value; }
            public bool playOnAwake { get => _system._playOnAwake; set => _system._playOnAwake = value; }
            public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;
            internal ColorOverLifetimeModule(ParticleSystem system) => _system = system;

            public bool enabled { get => _system._colorOverLifetimeEnabled; set => _system._colorOverLifetimeEnabled = value; }
        }

        // Like Unity's, each module hands its settings straight to the system.
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public int particleCount => _particles.Length;

        public void SetParticles(Particle[] particles, int size)
        {
            _particles = particles.Take(Math.Min(size, _maxParticles)).ToArray();
        }

        public int GetParticles(Particle[] particles, int size)
        {
            int count = Math.Min(size, _particles.Length);
            Array.Copy(_particles, particles, count);
            return count;
        }

        public void Clear()
        {
            _particles = new Particle[0];
        }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material material { get; set; }
    }

    public sealed class Shader : Object
    {
        // There are no shader assets here, so every name is found.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * _width + x];

        // Nothing to upload: there is no graphics card behind this stand-in.
        public void Apply()
        {
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }

        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetInt(string name, int value) => _properties[name] = (float)value;
        /// <summary>
        /// A property never set throws KeyNotFoundException here; Unity gives 0 for an int or null
        /// for a texture.
        /// </summary>
        public int GetInt(string name) => (int)(float)_properties[name];
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Texture GetTexture(string name) => (Texture)_properties[name];
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        One = 1
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single = 0
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The old scene's objects go, all but those kept by DontDestroyOnLoad and their children.
        public static void LoadScene(string sceneName)
        {
            // The old objects go and sceneLoaded fires before LoadScene returns; Unity loads the
            // scene in the next frame.
            foreach (var gameObject in GameObject.Live.ToArray())
                if (gameObject.transform.parent == null && !gameObject.KeptOnLoad) Object.Destroy(gameObject);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
