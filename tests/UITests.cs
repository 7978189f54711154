/*
 * Tests four UI pieces (a tap-to-fill gauge game, a spawner of text or image pieces, a screen
 * flash and a countdown bar) by building a fresh scene with Program.Build for each test. Each test
 * calls the components' public methods and advances time frame by frame with PlayerLoop.Tick, or
 * over a span with Program.Wait. The tests then check sprites, gauge values, colours, transforms
 * and child counts. Mouse.current, Touchscreen.current and the CustomUI save and load calls are
 * static and reach across scenes, so changes to them carry between steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MyProject.UI;
using Naninovel;
using Naninovel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

// The stand-ins keep static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UITests
{
    /// <summary>
    /// Both colours have full alpha and differ in the red and blue channels, so the flash takeover
    /// test can tell which flash owns the image.
    /// </summary>
    static readonly Color Red = new Color(1, 0, 0, 1), Blue = new Color(0, 0, 1, 1);

    // Runs frames for the given time and returns the largest x scale seen.
    static float PeakScale(Transform t, float seconds)
    {
        float peak = 0;
        // The loop runs until i reaches seconds divided by FrameTime, so a fractional frame count
        // rounds up to one more tick.
        for (int i = 0; i < seconds / Program.FrameTime; i++)
        {
            PlayerLoop.Tick(Program.FrameTime);
            peak = Math.Max(peak, t.localScale.x);
        }
        return peak;
    }

    /// <summary>
    /// Reads the spawn area's children in child order, so destroyed pieces drop out of the array.
    /// </summary>
    static RectTransform[] Pieces(Scene s) => s.SpawnArea.Cast<RectTransform>().ToArray();

    [Fact]
    public void TapsFillTheGaugeChangeTheCgAndClearTheGame()
    {
        var s = Program.Build();
        // Stopping the track first lets the end of the test show that clearing the game starts it
        // again.
        s.Player.MainTrack.Stop();
        s.Click.Show();
        // The particle for the tap spawns at this mouse position, which is checked on the tap's
        // particle child.
        Mouse.current.position.value = new Vector2(120, 80);
        var voice = s.Click.GetComponent<AudioSource>();

        s.Click.OnClickScreen();
        Assert.True(voice.isPlaying);
        Assert.Contains(voice.clip, s.Click.touchVoices);
        Assert.Equal("Master/Voice", voice.outputAudioMixerGroup.name);
        Assert.Equal(new Vector3(120, 80, 0), s.Click.transform.Cast<Transform>().Single().position);
        // Records the scale punch of an ordinary tap as the baseline for the stronger punch of a
        // stage change.
        float plainPeak = PeakScale(s.Cg.transform, 0.35f);
        Assert.Equal(0.05f, s.Gauge.value, 3);

        // Each tap adds 0.05, so twenty taps fill the gauge to 1. Stage 1 appears at tap 7 (0.35)
        // but not at tap 6 (0.30), and stage 2 appears at tap 14 (0.70).
        for (int tap = 2; tap <= 20; tap++)
        {
            s.Click.OnClickScreen();
            float peak = PeakScale(s.Cg.transform, 0.35f);
            Assert.Equal(tap * 0.05f, s.Gauge.value, 3);
            if (tap == 6) Assert.Equal("initial", s.Cg.sprite.name);
            if (tap == 7 || tap == 14)
            {
                Assert.Equal(tap == 7 ? "stage1" : "stage2", s.Cg.sprite.name);
                Assert.True(peak > plainPeak + 0.01f, $"stage punch {peak} against tap punch {plainPeak}");
            }
        }
        // When full, the game stays shown with the track stopped until about 0.2 s has passed,
        // then it hides and resumes.
        Assert.True(s.Click.Visible);
        Assert.False(s.Player.MainTrack.Playing);
        Program.Wait(0.2f);
        Assert.False(s.Click.Visible);
        Assert.True(s.Player.MainTrack.Playing);
    }

    [Fact]
    public void SkipHidesTheGameAndResumesAtOnce()
    {
        var s = Program.Build();
        s.Player.MainTrack.Stop();
        s.Click.Show();
        // Skip hides the game and resumes the track without the delay that a full gauge waits for.
        s.Click.OnClickSkip();
        Assert.False(s.Click.Visible);
        Assert.True(s.Player.MainTrack.Playing);
    }

    [Fact]
    public void TapGameRules()
    {
        // One large increment crosses both thresholds and goes straight to stage 2.
        var s = Program.Build();
        // An increment of 70 takes the gauge past both stage points in one tap, so only the last
        // stage's sprite is shown.
        s.Click.clickIncrement = 70;
        s.Click.Show();
        s.Click.OnClickScreen();
        Assert.Equal("stage2", s.Cg.sprite.name);

        // A stage without its sprite is skipped.
        s = Program.Build();
        s.Click.stage1Cg = null;
        // With 35, the first tap reaches the stage 1 point and the second reaches the stage 2
        // point.
        s.Click.clickIncrement = 35;
        s.Click.Show();
        s.Click.OnClickScreen();
        Assert.Equal("initial", s.Cg.sprite.name);
        s.Click.OnClickScreen();
        Assert.Equal("stage2", s.Cg.sprite.name);

        // Taps past full are ignored: no particle, no gauge change.
        s.Click.OnClickScreen();
        s.Click.OnClickScreen();
        // The third tap takes the gauge to full and still spawns a particle, so only the fourth
        // tap is ignored, leaving three particle children.
        Assert.Equal(3, s.Click.transform.Cast<Transform>().Count());

        // Showing again resets the gauge and CG and turns skip mode off.
        Program.Wait(0.6f);
        Assert.False(s.Click.Visible);
        // Skip is turned on here so the check after Show can prove that Show turns it off.
        s.Player.SetSkip(true);
        s.Click.Show();
        Assert.Equal(0f, s.Gauge.value);
        Assert.Equal("initial", s.Cg.sprite.name);
        Assert.False(s.Player.SkipActive);

        // With no mouse, the touchscreen gives the position; with no touch, it is the origin.
        Mouse.current = null;
        // A touchscreen with no touches is made current, so this tap's particle lands at the
        // origin.
        Touchscreen.current = new Touchscreen();
        s.Click.OnClickScreen();
        Touchscreen.current.touches.Add(new TouchControl());
        Touchscreen.current.touches[0].position.value = new Vector2(50, 60);
        s.Click.OnClickScreen();
        // The three earlier particles remain as children, so the new ones are read after them in
        // spawn order.
        Assert.Equal(new[] { Vector3.zero, new Vector3(50, 60, 0) }, s.Click.transform.Cast<Transform>().Skip(3).Select(t => t.position));
    }

    [Fact]
    public void TextPiecesSpawnAtTheIntervalAndGoWhenTheirSequenceEnds()
    {
        var s = Program.Build();
        // Outline width 0.2 is checked on the material below. The false flag gives text pieces and
        // the true flag used later gives image pieces. The 1 s value sets the spawn gap, as the
        // count after Wait(1f) shows.
        s.Gion.StartGion("DON", Red, Blue, 0.2f, false, 1f, true);
        Assert.True(s.Gion.Visible);
        var first = Pieces(s).Single().gameObject;
        var text = first.GetComponent<TextMeshProUGUI>();
        Assert.Equal("DON", text.text);
        Assert.Equal(Red, text.color);
        Assert.Equal(FontStyles.Bold, text.fontStyle);
        Assert.True(text.fontMaterial.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(Blue, text.fontMaterial.GetColor("_OutlineColor"));
        Assert.Equal(0.2f, text.fontMaterial.GetFloat("_OutlineWidth"));
        // Each piece gets its own material instance, which is destroyed along with the piece, as
        // checked after the wait.
        Assert.NotSame(text.fontSharedMaterial, text.fontMaterial);

        Program.Wait(1f);
        Assert.Equal(2, Pieces(s).Length);
        // By 1.7 s the first piece's sequence has ended and it has been destroyed.
        Program.Wait(0.7f);
        Assert.True(first == null);
        Assert.True(text.fontMaterial == null);

        s.Gion.StopGion();
        Assert.False(s.Gion.Visible);
        // Two seconds is enough for pieces left alive after StopGion to finish their sequences.
        Program.Wait(2f);
        Assert.Empty(Pieces(s));
    }

    [Fact]
    public void ImagePiecesTakeTheNamedPatternsSprites()
    {
        var s = Program.Build();
        s.Gion.StartGion("", Red, Blue, 0.5f, true, 0.1f, true, "heart");
        Program.Wait(0.5f);
        foreach (var piece in Pieces(s))
        {
            var image = piece.GetComponent<Image>();
            Assert.StartsWith("heart", image.sprite.name);
            // Each image piece is sized to its sprite's own size.
            Assert.Equal(image.sprite.size, piece.sizeDelta);
        }
    }

    [Fact]
    public void ALoadedSpawningStateSpawnsAgainWithTheSameSettings()
    {
        Program.Build().Gion.StartGion("BAM", Red, Blue, 0.4f, true, 0.8f, true, "heart");
        // The state is saved from one scene and loaded into a fresh one. The equal text after
        // loading shows that the settings carried across.
        var text = CustomUI.SaveGame().Text;

        var s = Program.Build();
        CustomUI.LoadGame(new GameStateMap(text));
        Assert.True(s.Gion.Visible);
        // Loading a spawning state spawns a piece straight away, before any time passes.
        Assert.StartsWith("heart", Pieces(s).Single().GetComponent<Image>().sprite.name);
        Assert.Equal(text, CustomUI.SaveGame().Text);
    }

    [Fact]
    public void SpawnRules()
    {
        // An unknown pattern falls back to the default sprites, with a warning.
        var s = Program.Build();
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured around the call to catch the warning. The finally block puts
        // the old writer back even if the call throws.
        Console.SetOut(output);
        try
        {
            s.Gion.StartGion("", Red, Blue, 0.5f, true, 0.05f, true, "missing");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("missing", output.ToString());
        Assert.StartsWith("gion", Pieces(s).Single().GetComponent<Image>().sprite.name);

        // Pieces stay inside the spawn area.
        Program.Wait(1f);
        // At a 0.05 s interval, more than ten pieces are alive after a second.
        Assert.True(Pieces(s).Length > 10);
        Assert.All(Pieces(s), p => Assert.True(Math.Abs(p.anchoredPosition.x) <= 800 && Math.Abs(p.anchoredPosition.y) <= 250));

        // Without clear, live pieces finish; with clear, they go at once.
        s.Gion.StopGion();
        // The pieces are kept in a snapshot so their fate can be checked after each stop call.
        var live = Pieces(s);
        Program.Wait(0.1f);
        Assert.All(live, p => Assert.True(p != null));
        s.Gion.StopGion(true);
        Assert.All(live, p => Assert.True(p == null));

        // Loading a state that is not spawning clears the pieces.
        var idle = CustomUI.SaveGame();
        s.Gion.StartGion("DON", Red, Blue, 0.5f);
        var piece = Pieces(s).Single();
        var material = piece.GetComponent<TextMeshProUGUI>().fontMaterial;
        CustomUI.LoadGame(idle);
        Assert.True(piece == null);
        Assert.True(material == null);
        Assert.False(s.Gion.Visible);
    }

    [Fact]
    public void FlashRisesToItsColourAndFadesWithinItsDuration()
    {
        var s = Program.Build();
        // The 26 ticks are expected to outlast the 0.4 s flash, since the task must be complete
        // afterwards. The colour keeps its RGB values and ends at zero alpha.
        var flash = s.Flash.FlashAsync(Red, 0.4f);
        float peak = 0;
        for (int i = 0; i < 26; i++)
        {
            PlayerLoop.Tick(Program.FrameTime);
            peak = Math.Max(peak, s.FlashImage.color.a);
        }
        Assert.True(peak > 0.95f);
        Assert.True(flash.IsCompleted);
        Assert.Equal(new Color(1, 0, 0, 0), s.FlashImage.color);

        // A second flash started midway through a first takes the image over and reaches its colour.
        s.Flash.FlashAsync(Red, 1f);
        Program.Wait(0.2f);
        // The second flash starts while the 1 s first flash is still running. Within 0.3 s it owns
        // the image at its own blue at full alpha.
        s.Flash.FlashAsync(Blue, 0.6f);
        Program.Wait(0.3f);
        Assert.Equal(Blue.b, s.FlashImage.color.b);
        Assert.True(s.FlashImage.color.a > 0.95f);
    }

    [Fact]
    public void ACancelledFlashThrowsAndLeavesTheImageTransparent()
    {
        var s = Program.Build();
        var cancel = new CancellationTokenSource();
        var flash = s.Flash.FlashAsync(Red, 1f, new AsyncToken(cancel.Token));
        Program.Wait(0.3f);
        Assert.True(s.FlashImage.color.a > 0.3f);
        cancel.Cancel();
        // One tick lets the flash notice the cancel. It then faults with
        // OperationCanceledException and resets the alpha to zero.
        PlayerLoop.Tick(Program.FrameTime);
        Assert.Throws<OperationCanceledException>(flash.GetResult);
        Assert.Equal(0f, s.FlashImage.color.a);
    }

    [Fact]
    public void TheCountdownBarFallsAndStops()
    {
        var s = Program.Build();
        s.Timer.StartTimer(2f);
        Assert.True(s.Timer.Visible);
        Program.Wait(0.5f);
        // After 0.5 s of a 2 s timer, the fill is 1 - 0.5 / 2 = 0.75.
        Assert.Equal(0.75f, s.TimerBar.fillAmount, 2);
        s.Timer.StopTimer();
        Assert.False(s.Timer.Visible);
    }

    [Fact]
    public void TheTimerShakesUnderItsThresholdAndOnExpiryHidesAndResets()
    {
        var s = Program.Build();
        s.Timer.StartTimer(2f);
        Program.Wait(0.9f);
        // At 0.9 s the bar has not yet dropped under its shake threshold, so the target is still
        // at rest.
        Assert.Equal(0f, s.ShakeTarget.localPosition.x);
        float shake = 0;
        for (int i = 0; i < 60; i++)
        {
            PlayerLoop.Tick(Program.FrameTime);
            shake = Math.Max(shake, Math.Abs(s.ShakeTarget.localPosition.x));
        }
        Assert.True(shake > 5f);
        // By now the timer has expired, so it hides, empties the bar and puts the shake target
        // back at zero.
        Program.Wait(0.2f);
        Assert.False(s.Timer.Visible);
        Assert.Equal(0f, s.TimerBar.fillAmount);
        Assert.Equal(Vector3.zero, s.ShakeTarget.localPosition);
    }
}
