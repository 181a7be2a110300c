// Stand-in for the Unity engine (UnityEngine.CoreModule, AudioModule, IMGUIModule), not Unity itself:
// objects and components with Unity's lifecycle messages (Awake on AddComponent, Start before the first
// Update, Update and OnGUI every frame, OnDestroy), destroyed objects that compare equal to null,
// coroutines with WaitForSeconds, a frame loop that the host program drives (PlayerLoop.Step), vectors,
// math and random numbers, audio sources that play for their clip's length over pitch and report each
// start to AudioSource.Started (the stand-in's speakers), and IMGUI labels kept per frame in GUI.Drawn
// (the stand-in's screen). Only the members that the plug-in and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            // Destruction happens at once here, with OnDestroy and child teardown inside this
            // call; Unity delays it until after the current Update loop.
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.destroyed;
            var bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }

            return default;
        }

        internal override void OnDestroyed()
        {
            foreach (var child in transform.children.ToList()) Destroy(child.gameObject);
            foreach (var component in components.ToList()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            PlayerLoop.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            // World position is the parent's position plus the local offset, ignoring the rotation
            // and scale that Unity's Transform applies.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal override void OnDestroyed()
        {
            parent?.children.Remove(this);
            base.OnDestroyed();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds(float seconds) : YieldInstruction
    {
        internal readonly float Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal int ResumeFrame;
        internal float ResumeTime;
    }

    /// <summary>The stand-in's player loop: the host program calls <see cref="Step"/> once a frame.</summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            InputSystem.InputSystem.Update();
            foreach (var b in behaviours.ToList())
                if (b != null && started.Add(b)) Send(b, "Start");
            foreach (var b in behaviours.ToList())
                if (b != null) Send(b, "Update");
            foreach (var c in coroutines.ToList())
                if (c.Owner == null) coroutines.Remove(c);
                else if (Time.frameCount >= c.ResumeFrame && Time.time >= c.ResumeTime && !Advance(c)) coroutines.Remove(c);
            GUI.drawn.Clear();
            // OnGUI runs once a frame here, while Unity can call it several times a frame, once
            // for each GUI event.
            foreach (var b in behaviours.ToList())
                if (b != null) Send(b, "OnGUI");
        }

        /// <summary>Destroys every object that has a behaviour, so a new scene starts empty.</summary>
        public static void Reset()
        {
            foreach (var b in behaviours.ToList()) Object.Destroy(b.gameObject);
            coroutines.Clear();
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Send(behaviour, "Awake");
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            Send(behaviour, "OnDestroy");
            behaviours.Remove(behaviour);
            started.Remove(behaviour);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            if (Advance(c)) coroutines.Add(c);
            return c;
        }

        private static bool Advance(Coroutine c)
        {
            if (!c.Routine.MoveNext()) return false;
            c.ResumeFrame = Time.frameCount + 1;
            c.ResumeTime = c.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
            return true;
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"[Error  :     Unity] {type.Name}.{message}: {ex.InnerException}");
                }

                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();

        public static float value => (float)rng.NextDouble();

        /// <summary>
        /// This never returns maxInclusive, while Unity's float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + ((float)rng.NextDouble() * (maxInclusive - minInclusive));

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Lerp(float a, float b, float t) => a + ((b - a) * Clamp01(t));
    }

    public struct Vector3(float x, float y, float z)
    {
        public float x = x;
        public float y = y;
        public float z = z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt((d.x * d.x) + (d.y * d.y) + (d.z * d.z));
        }

        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x;
        public float y = y;
        public float width = width;
        public float height = height;
    }

    /// <summary>IMGUI: what OnGUI drew in the last frame is the stand-in's screen.</summary>
    public static class GUI
    {
        internal static readonly List<string> drawn = new List<string>();

        public static IReadOnlyList<string> Drawn => drawn;

        public static void Label(Rect position, string text) => drawn.Add(text);
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
        SpatialBlend,
        ReverbZoneMix,
        Spread,
    }

    public struct Keyframe(float time, float value)
    {
        public float time = time;
        public float value = value;
    }

    public sealed class AnimationCurve(params Keyframe[] keys)
    {
        public Keyframe[] keys = keys;
    }

    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - (offsetSamples * channels)));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - (offsetSamples * channels)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        private float playingUntil = float.NegativeInfinity;

        /// <summary>The stand-in's speakers: raised whenever a source starts playing.</summary>
        public static event Action<AudioSource> Started;

        public AudioClip clip { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        /// <summary>
        /// Nothing here plays a clip on awake; in Unity, a source with this set and a clip starts
        /// playing when its object becomes active.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// loop is ignored here, so isPlaying turns false after one pass of the clip even for a
        /// looping source, unlike Unity.
        /// </summary>
        public bool isPlaying => clip != null && Time.time < playingUntil;

        public void Play()
        {
            if (clip == null) return;
            playingUntil = Time.time + (clip.length / Math.Max(Math.Abs(pitch), 0.0001f));
            Started?.Invoke(this);
        }

        public void Stop() => playingUntil = float.NegativeInfinity;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var curve) ? curve : new AnimationCurve();
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) => this.name = name;
    }
}
