// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): a plain object model and frame
// loop with no rendering, sound device or editor. PlayerLoop is the host's handle on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class SerializeField : Attribute { }

    /// <summary>Runs the frames of the host's loop, and empties the scene for a new one.</summary>
    public static class PlayerLoop
    {
        const float Slack = 1e-4f;

        public static void Tick(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            // Only the object's own active flag is checked, with no enabled flag and no Start
            // message; Unity sends Start first and updates only enabled behaviours that are active
            // in the hierarchy.
            foreach (var b in MonoBehaviour.all.ToArray())
                if (b.awoken && b.gameObject.activeSelf && !b.Gone) b.Send("Update");
            foreach (var c in MonoBehaviour.routines.ToArray())
            {
                if (!MonoBehaviour.routines.Contains(c) || c.frame >= Time.frameCount || Time.time < c.due - Slack) continue;
                MonoBehaviour.routines.Remove(c);
                // A routine whose object was deactivated still runs here, while Unity stops an
                // object's coroutines when it is deactivated.
                if (!c.owner.Gone) c.Next();
            }
            foreach (var d in Object.delayed.ToArray())
                if (Time.time >= d.at - Slack && Object.delayed.Remove(d)) Object.Destroy(d.target);
            DG.Tweening.DOTween.Tick(dt);
            Naninovel.Async.Tick();
        }

        public static void Reset()
        {
            MonoBehaviour.all.Clear();
            MonoBehaviour.routines.Clear();
            Object.delayed.Clear();
            DG.Tweening.DOTween.tweens.Clear();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        internal static int frameCount;
    }

    public class Object
    {
        internal static readonly List<(Object target, float at)> delayed = new List<(Object, float)>();
        internal bool dead;
        public string name;

        internal virtual bool Gone => dead;
        static bool IsNull(Object o) => o is null || o.Gone;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies the GameObject with its components' field values under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(object)original).gameObject;
            // Only the object's own components are copied, shallowly, and its children are not;
            // Unity's Instantiate copies the whole hierarchy.
            var copy = new GameObject(source.name + "(Clone)", source.components.Select(c => (Component)c.MemberwiseClone()));
            copy.transform.parent = parent;
            parent?.children.Add(copy.transform);
            copy.SetActive(source.activeSelf);
            return original is GameObject ? (T)(object)copy : (T)(object)copy.components[source.components.IndexOf((Component)(object)original)];
        }

        /// <summary>
        /// An immediate Destroy takes effect at once here, so the object tests equal to null
        /// straight away; Unity delays destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) delayed.Add((obj, Time.time + t));
            else if (!IsNull(obj)) obj.Remove();
        }

        internal virtual void Remove() => dead = true;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name) : this(name, new[] { new Transform() }) { }

        internal GameObject(string name, IEnumerable<Component> parts)
        {
            this.name = name;
            foreach (var part in parts) Attach(part);
        }

        public Transform transform => GetComponent<Transform>();
        public bool activeSelf => active;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            SetActive(active);
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            // A RectTransform takes the place of the plain Transform.
            if (component is Transform) components.RemoveAll(c => c is Transform);
            component.gameObject = this;
            components.Add(component);
            if (component is Transform t) t.children = new List<Transform>();
            if (component is MonoBehaviour b)
            {
                b.awoken = false;
                MonoBehaviour.all.Add(b);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            active = value;
            if (!value) return;
            // Activation sends only Awake, while Unity also sends OnEnable here and OnDisable on
            // deactivation.
            foreach (var b in components.OfType<MonoBehaviour>().ToArray())
            {
                if (b.awoken || b.Gone) continue;
                b.awoken = true;
                b.Send("Awake");
            }
        }

        internal override void Remove()
        {
            base.Remove();
            transform.parent?.children.Remove(transform);
            foreach (var child in transform.children.ToArray()) child.gameObject.Remove();
            foreach (var b in components.OfType<MonoBehaviour>())
            {
                MonoBehaviour.all.Remove(b);
                if (b.awoken) b.Send("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool Gone => dead || gameObject.Gone;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    /// <summary>Enumerates its children, as the engine's does.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Vector3 localEulerAngles;

        public Vector3 position
        {
            // Parent scale and rotation are ignored, so world position is the plain sum of local
            // positions; Unity applies the parents' full transforms.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>Anchors sit at the parent's pivot, so this is the local position.</summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 sizeDelta;
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal bool awoken;

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, steps = routine };
            coroutine.Next();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routines.Remove(routine);
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator steps;
        internal float due;
        internal int frame;

        internal void Next()
        {
            if (!steps.MoveNext()) return;
            due = Time.time + ((steps.Current as WaitForSeconds)?.seconds ?? 0f);
            frame = Time.frameCount;
            MonoBehaviour.routines.Add(this);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// The comparison here is exact, while Unity's Vector3 == treats very close vectors as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c) =>
            string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2")));

        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string html, out Color color)
        {
            color = default;
            // Only #RRGGBB and #RRGGBBAA are read; Unity also accepts #RGB, #RGBA and colour names
            // such as red.
            if (html == null || !html.StartsWith("#") || (html.Length != 7 && html.Length != 9)
                || !uint.TryParse(html.Substring(1), NumberStyles.AllowHexSpecifier, null, out var v)) return false;
            if (html.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// The upper bound is never reached here, since NextDouble stays below 1, while Unity's
        /// float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public class Sprite : Object
    {
        public readonly Vector2 size;
        public Sprite(string name, float width, float height) { this.name = name; size = new Vector2(width, height); }
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            keywords.UnionWith(source.keywords);
            properties = new Dictionary<string, object>(source.properties);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out var v) ? (float)v : 0f;
        public Color GetColor(string property) => properties.TryGetValue(property, out var v) ? (Color)v : default;
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) => this.name = name;
    }

    /// <summary>No sound device: playing is only recorded.</summary>
    public class AudioSource : Component
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop; in Unity it turns false once the clip has played out.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Camera : Component
    {
        public static Camera main { get; private set; }
        public float orthographicSize = 5f;
        public int pixelWidth = 1920, pixelHeight = 1080;

        /// <summary>
        /// Camera.main is the first camera constructed, with fixed pixel sizes; Unity picks an
        /// enabled camera tagged MainCamera.
        /// </summary>
        public Camera() => main ??= this;

        /// <summary>A plain orthographic mapping: the screen centre lies on the camera's axis.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float scale = 2f * orthographicSize / pixelHeight;
            return transform.position + new Vector3((p.x - pixelWidth / 2f) * scale, (p.y - pixelHeight / 2f) * scale, p.z);
        }
    }

    /// <summary>An async result whose continuations run on the frame loop's thread.</summary>
    [AsyncMethodBuilder(typeof(Awaitable.Builder))]
    public class Awaitable : INotifyCompletion
    {
        Action continuation;
        Exception error;

        public bool IsCompleted { get; private set; }
        public Awaitable GetAwaiter() => this;
        public void GetResult() { if (error != null) ExceptionDispatchInfo.Throw(error); }

        public void OnCompleted(Action next)
        {
            if (IsCompleted) next();
            else continuation += next;
        }

        internal void Complete(Exception exception = null)
        {
            error = exception;
            IsCompleted = true;
            continuation?.Invoke();
        }

        public struct Builder
        {
            public Awaitable Task { get; private set; }
            public static Builder Create() => new Builder { Task = new Awaitable() };
            public void Start<TStateMachine>(ref TStateMachine machine) where TStateMachine : IAsyncStateMachine => machine.MoveNext();
            public void SetStateMachine(IAsyncStateMachine machine) { }
            public void SetResult() => Task.Complete();
            public void SetException(Exception exception) => Task.Complete(exception);
            public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine machine)
                where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => awaiter.OnCompleted(machine.MoveNext);
            public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine machine)
                where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => awaiter.UnsafeOnCompleted(machine.MoveNext);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
