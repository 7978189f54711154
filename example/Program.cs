// The start: plays the host's part for the four UIs. It builds them as their prefabs would, then
// takes typed commands, a line each, runs frames and prints what a player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Naninovel;
using Naninovel.UI;

namespace MyProject.UI
{
    /// <summary>What the host built: the four UIs and the parts of them that a player sees.</summary>
    public class Scene
    {
        public ScriptPlayer Player;
        public ClickGameUI Click;
        /// <summary>
        /// Gauge, Cg, SpawnArea, FlashImage, TimerBar and ShakeTarget are the same objects that
        /// Build hands to the UIs' fields, so Print sees whatever the UIs have changed on them.
        /// </summary>
        public Slider Gauge;
        public Image Cg;
        public GionUI Gion;
        public RectTransform SpawnArea;
        public ScreenFlashUI Flash;
        public Image FlashImage;
        public TimerUI Timer;
        public Image TimerBar;
        public RectTransform ShakeTarget;
    }

    public static class Program
    {
        /// <summary>
        /// Wait turns seconds into whole ticks of this length; for example 0.5 s gives round(0.5 ×
        /// 60) = 30 ticks.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>Empties the scene, registers the services and builds the four UIs.</summary>
        public static Scene Build()
        {
            // Clearing behaviours, coroutines, pending destroys and tweens first keeps a repeated
            // Build from ticking the UIs of an earlier one; game time is not reset.
            PlayerLoop.Reset();
            Mouse.current = new Mouse();
            Touchscreen.current = null;
            var s = new Scene { Player = new ScriptPlayer() };
            // GetService finds services by type, so the player also serves as IScriptPlayer and
            // the manager as IAudioManager; this has to come before the Make calls, whose
            // activation runs each UI's Awake.
            Engine.Initialize(s.Player, new AudioManager());

            s.Gauge = Part<Slider>("Gauge");
            s.Cg = Part<Image>("CG");
            s.Click = Make<ClickGameUI>("ClickGameUI", ui =>
            {
                ui.gaugeSlider = s.Gauge;
                ui.cgImage = s.Cg;
                ui.initialCg = new Sprite("initial", 1280, 720);
                ui.stage1Cg = new Sprite("stage1", 1280, 720);
                ui.stage2Cg = new Sprite("stage2", 1280, 720);
                ui.touchVoices = new[] { new AudioClip("voice1"), new AudioClip("voice2"), new AudioClip("voice3") };
                ui.clickParticlePrefab = Part<RectTransform>("Particle").gameObject;
            });

            s.SpawnArea = Part<RectTransform>("SpawnArea");
            // With the stub's centred rect, this area spans x from −800 to 800 and y from −250 to
            // 250.
            s.SpawnArea.sizeDelta = new Vector2(1600, 500);
            var text = Part<TextMeshProUGUI>("GionText");
            text.fontSharedMaterial = new Material { name = "GionFont" };
            var image = Part<Image>("GionImage");
            s.Gion = Make<GionUI>("GionUI", ui =>
            {
                Set(ui, "gionSprites", Sprites("gion", 3));
                Set(ui, "imagePatterns", new List<GionUI.ImagePattern> { new GionUI.ImagePattern { patternName = "heart", sprites = Sprites("heart", 2) } });
                Set(ui, "gionPrefab", text.transform);
                Set(ui, "imagePrefab", image.transform);
                Set(ui, "spawnArea", s.SpawnArea);
            });

            s.FlashImage = Part<Image>("Flash");
            s.Flash = Make<ScreenFlashUI>("ScreenFlashUI", ui => ui.flashImage = s.FlashImage);

            s.TimerBar = Part<Image>("TimerBar");
            s.ShakeTarget = Part<RectTransform>("TimerFrame");
            s.Timer = Make<TimerUI>("TimerUI", ui =>
            {
                Set(ui, "timerBar", s.TimerBar);
                Set(ui, "shakeTarget", s.ShakeTarget);
            });
            return s;
        }

        public static void Wait(float seconds)
        {
            // Math.Round rounds halves to even, and a wait shorter than half a frame, such as
            // 0.005 s, runs no tick at all.
            for (int i = (int)Math.Round(seconds / FrameTime); i > 0; i--) PlayerLoop.Tick(FrameTime);
        }

        static T Part<T>(string name) where T : Component, new()
        {
            var go = new GameObject(name);
            // Every part gets a RectTransform first; when T is RectTransform or Transform, that
            // one is returned, otherwise T is added beside it, so Part<Slider> gives a
            // RectTransform plus a Slider.
            return go.AddComponent<RectTransform>() as T ?? go.AddComponent<T>();
        }

        // Fields are set while the object is inactive, and Awake runs when it is activated.
        static T Make<T>(string name, Action<T> setFields) where T : Component, new()
        {
            var go = new GameObject(name);
            // Starting inactive matters because AddComponent on an active object would run Awake
            // at once, before setFields.
            go.SetActive(false);
            go.AddComponent<RectTransform>();
            var ui = go.AddComponent<T>();
            setFields(ui);
            go.SetActive(true);
            return ui;
        }

        /// <summary>
        /// Reaches private instance fields only; a wrong name makes GetField return null and
        /// SetValue throw a NullReferenceException, which Main does not catch.
        /// </summary>
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        static List<Sprite> Sprites(string prefix, int count) =>
            Enumerable.Range(1, count).Select(i => new Sprite(prefix + i, 160, 120)).ToList();

        public static void Main()
        {
            // Invariant culture makes the formatted numbers in Print use a dot whatever the
            // machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var s = Build();
            // Kept across commands so that load restores the latest save; a load before any save
            // throws a FormatException that Main reports.
            string saved = null;
            for (string line; (line = Console.ReadLine()) != null;)
            {
                var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                try
                {
                    saved = Run(s, a, saved);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    // Missing words surface as IndexOutOfRangeException, and bad numbers, colours
                    // or booleans as FormatException; a skipped line prints no state, and any
                    // other exception ends the program.
                    Console.WriteLine($"skipped '{line}': {e.Message}");
                    continue;
                }
                Print(s);
            }
        }

        // Runs one command; returns the last save's text.
        static string Run(Scene s, string[] a, string saved)
        {
            // Cases are tried in order, so "gion stop" and "timer stop" must stay above the
            // general gion and timer cases; a when clause that reads a[1] on a one-word command
            // throws IndexOutOfRangeException.
            switch (a[0])
            {
                case "click" when a[1] == "show":
                    // Stopping the main track first mimics a script halting while the UI is shown.
                    s.Player.MainTrack.Stop();
                    s.Click.Show();
                    break;
                case "click" when a[1] == "tap":
                    Mouse.current.position.value = new Vector2(Number(a[2]), Number(a[3]));
                    s.Click.OnClickScreen();
                    break;
                case "click" when a[1] == "skip":
                    s.Click.OnClickSkip();
                    break;
                case "gion" when a[1] == "stop":
                    // Only a third word of exactly clear passes true.
                    s.Gion.StopGion(a.Length > 2 && a[2] == "clear");
                    break;
                case "gion":
                    // The first five words are required and the rest default to false, 1, false
                    // and an empty string, as in "gion hello #FF0000 #FFFFFF 3"; bool.Parse
                    // accepts only true or false, in any case.
                    s.Gion.StartGion(a[1], Colour(a[2]), Colour(a[3]), Number(a[4]), a.Length > 5 && bool.Parse(a[5]),
                        a.Length > 6 ? Number(a[6]) : 1f, a.Length > 7 && bool.Parse(a[7]), a.Length > 8 ? a[8] : "");
                    break;
                case "flash":
                    // The returned awaitable is dropped, so the command does not wait; whatever
                    // the flash does after its first await happens on later ticks.
                    _ = s.Flash.FlashAsync(Colour(a[1]), Number(a[2]));
                    break;
                case "timer" when a[1] == "stop":
                    s.Timer.StopTimer();
                    break;
                case "timer":
                    s.Timer.StartTimer(Number(a[1]));
                    break;
                case "wait":
                    Wait(Number(a[1]));
                    break;
                case "save":
                    saved = CustomUI.SaveGame().Text;
                    Console.WriteLine(saved);
                    break;
                case "load":
                    CustomUI.LoadGame(new GameStateMap(saved ?? throw new FormatException("nothing saved yet")));
                    break;
                default:
                    throw new FormatException("unknown command");
            }
            return saved;
        }

        /// <summary>
        /// float.Parse throws FormatException on text that is not a number, which Main turns into a
        /// skipped line.
        /// </summary>
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, "#FF000080" gives r 1, g 0, b 0 and a 128/255 ≈ 0.502, while six digits get
        /// alpha 1.
        /// </summary>
        static Color Colour(string html) =>
            ColorUtility.TryParseHtmlString(html, out var c) ? c : throw new FormatException($"'{html}' is not #RRGGBB or #RRGGBBAA");

        /// <summary>
        /// Always eight digits with alpha; opaque white prints #FFFFFFFF.
        /// </summary>
        static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGBA(c);
        static string At(Vector3 v) => $"({v.x:0.#}, {v.y:0.#})";
        static string Shown(CustomUI ui) => ui.Visible ? "shown" : "hidden";

        static void Print(Scene s)
        {
            var voice = s.Click.GetComponent<AudioSource>();
            var particles = s.Click.transform.children;
            Console.WriteLine($"click: {Shown(s.Click)}, gauge {s.Gauge.value:0.##}, cg {s.Cg.sprite?.name} at scale {s.Cg.transform.localScale.x:0.###}, "
                + $"voice {(voice.isPlaying ? voice.clip.name : "none")} on {voice.outputAudioMixerGroup?.name}, "
                + $"{particles.Count} particles{(particles.Count > 0 ? " last at " + At(particles[^1].position) : "")}, "
                + $"skip {(s.Player.SkipActive ? "on" : "off")}, main track {(s.Player.MainTrack.Playing ? "playing" : "stopped")}");
            Console.WriteLine($"gion: {Shown(s.Gion)}");
            // Each child of the spawn area counts as text if it has a TextMeshProUGUI, and as an
            // image otherwise.
            foreach (RectTransform piece in s.SpawnArea.children)
            {
                var text = piece.GetComponent<TextMeshProUGUI>();
                var image = piece.GetComponent<Image>();
                var look = text != null
                    ? $"text {text.text} {Hex(text.color)} outline {Hex(text.fontMaterial.GetColor("_OutlineColor"))} width {text.fontMaterial.GetFloat("_OutlineWidth")}"
                    : $"image {image.sprite?.name} {Hex(image.color)}";
                Console.WriteLine($"  {look} at {At(piece.anchoredPosition)}, rotation {piece.localEulerAngles.z:0.#}, scale {piece.localScale.x:0.##}");
            }
            Console.WriteLine($"flash: {Hex(s.FlashImage.color)}");
            // Shake is the x offset of the timer frame's local position.
            Console.WriteLine($"timer: {Shown(s.Timer)}, fill {s.TimerBar.fillAmount:0.##}, shake {s.ShakeTarget.localPosition.x:0.#}");
        }
    }
}
