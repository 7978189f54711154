// Stand-in for the Naninovel engine (Naninovel, Naninovel.UI): the services, custom UI base,
// game state map and async helpers that the UIs call, with one plain script player and audio manager.
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;
using UnityEngine.Audio;

namespace Naninovel
{
    public static class Engine
    {
        static object[] services = new object[0];

        /// <summary>The host hands in the services that it made.</summary>
        public static void Initialize(params object[] list) => services = list;
        public static T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();
    }

    public interface IScriptPlayer
    {
        ScriptTrack MainTrack { get; }
        void SetSkip(bool enabled);
    }

    public class ScriptTrack
    {
        public bool Playing { get; private set; } = true;
        public void Resume() => Playing = true;
        /// <summary>The script halts here, as it does to wait for a UI.</summary>
        public void Stop() => Playing = false;
    }

    public class ScriptPlayer : IScriptPlayer
    {
        public ScriptTrack MainTrack { get; } = new ScriptTrack();
        public bool SkipActive { get; private set; }
        public void SetSkip(bool enabled) => SkipActive = enabled;
    }

    public class AudioConfiguration
    {
        public string VoiceGroupPath = "Master/Voice";
    }

    public interface IAudioManager
    {
        AudioConfiguration Configuration { get; }
        AudioMixerGroup GetGroup(string path);
    }

    public class AudioManager : IAudioManager
    {
        readonly Dictionary<string, AudioMixerGroup> groups = new Dictionary<string, AudioMixerGroup>();
        public AudioConfiguration Configuration { get; } = new AudioConfiguration();

        public AudioMixerGroup GetGroup(string path) =>
            groups.TryGetValue(path, out var group) ? group : groups[path] = new AudioMixerGroup { name = path };
    }

    /// <summary>The saved game: each state is kept as JSON, and the whole map as JSON text.</summary>
    public class GameStateMap
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        readonly JsonObject states;

        public GameStateMap(string text = null) => states = text == null ? new JsonObject() : JsonNode.Parse(text).AsObject();

        public string Text => states.ToJsonString(options);
        public void SetState<T>(T state, string key) => states[key] = JsonSerializer.SerializeToNode(state, options);
        public T GetState<T>(string key) where T : class => states[key]?.Deserialize<T>(options);
    }

    public static class Async
    {
        static readonly List<Awaitable> waiting = new List<Awaitable>();

        public static Awaitable Completed
        {
            get
            {
                var done = new Awaitable();
                done.Complete();
                return done;
            }
        }

        public static Awaitable NextFrame(AsyncToken token = default)
        {
            var next = new Awaitable();
            waiting.Add(next);
            return next;
        }

        internal static void Tick()
        {
            var due = waiting.ToArray();
            waiting.Clear();
            foreach (var next in due) next.Complete();
        }
    }

    public readonly struct AsyncToken
    {
        readonly CancellationToken cancellation, completion;

        public AsyncToken(CancellationToken cancellationToken, CancellationToken completionToken = default)
        {
            cancellation = cancellationToken;
            completion = completionToken;
        }

        /// <summary>Throws once cancellation is asked; false once completion is asked.</summary>
        public bool EnsureNotCanceledOrCompleted()
        {
            cancellation.ThrowIfCancellationRequested();
            return !completion.IsCancellationRequested;
        }
    }
}

namespace Naninovel.UI
{
    public class CustomUI : MonoBehaviour
    {
        public bool Visible { get; private set; }

        public void Show() => SetVisible(true);
        public void Hide() => SetVisible(false);

        void SetVisible(bool visible)
        {
            if (Visible == visible) return;
            // Visibility switches at once here, whereas Naninovel's Show and Hide fade the UI over
            // its fade time.
            Visible = visible;
            HandleVisibilityChanged(visible);
        }

        protected virtual void Awake() { }
        protected virtual void OnDestroy() { }
        protected virtual void HandleVisibilityChanged(bool visible) { }
        protected virtual void SerializeState(GameStateMap stateMap) { }
        protected virtual Awaitable DeserializeState(GameStateMap stateMap) => Async.Completed;

        static CustomUI[] Live => all.OfType<CustomUI>().Where(ui => ui.awoken).ToArray();

        /// <summary>The host's save: every live UI writes its state into one map.</summary>
        public static GameStateMap SaveGame()
        {
            var map = new GameStateMap();
            foreach (var ui in Live) ui.SerializeState(map);
            return map;
        }

        public static void LoadGame(GameStateMap map)
        {
            foreach (var ui in Live) ui.DeserializeState(map).GetResult();
        }
    }
}
