// Stand-in for DOTween (DG.Tweening): a small tween engine that runs on the stand-in frame loop.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum Ease { OutQuad, OutBack, InOutSine, InOutQuad }
    public enum LoopType { Yoyo }

    public class Tween
    {
        internal object target;
        readonly float duration;
        float elapsed;
        readonly Func<Action<float>> begin;
        Action<float> apply;
        Ease ease;
        int loops = 1;
        Action onComplete;
        bool active = true;

        internal Tween(object target, float duration, Func<Action<float>> begin)
        {
            this.target = target;
            this.duration = duration;
            this.begin = begin;
            DOTween.tweens.Add(this);
        }

        public Tween SetEase(Ease value) { ease = value; return this; }
        /// <summary>Yoyo: forward, back, ... loops times in all.</summary>
        public Tween SetLoops(int value, LoopType loopType) { loops = value; return this; }
        public Tween SetTarget(object value) { target = value; return this; }
        public Tween OnComplete(Action action) { onComplete = action; return this; }
        public bool IsActive() => active;
        public bool IsPlaying() => active;

        /// <summary>Moves on by dt; returns the time left over once the tween has ended, else a negative value.</summary>
        internal virtual float Advance(float dt)
        {
            // The start value is taken when the tween first plays.
            apply ??= begin?.Invoke() ?? (_ => { });
            elapsed += dt;
            // A loop count of -1, which DOTween takes as infinite, is not special here: total
            // turns negative and the tween ends on its first tick.
            float total = duration * loops;
            float x = duration > 0f ? Math.Min(elapsed, total) / duration : loops;
            int loop = Math.Min((int)x, loops - 1);
            float p = x - loop;
            // Odd loops play backwards whatever loop type was passed, so every looping tween
            // yoyos.
            apply(Evaluate(loop % 2 == 1 ? 1f - p : p));
            return elapsed - total;
        }

        float Evaluate(float t)
        {
            switch (ease)
            {
                case Ease.OutBack: return 1f + 2.70158f * (t - 1f) * (t - 1f) * (t - 1f) + 1.70158f * (t - 1f) * (t - 1f);
                case Ease.InOutSine: return (1f - (float)Math.Cos(Math.PI * t)) / 2f;
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                default: return 1f - (1f - t) * (1f - t);
            }
        }

        internal void End(bool notify)
        {
            active = false;
            DOTween.tweens.Remove(this);
            if (notify) onComplete?.Invoke();
        }
    }

    /// <summary>Plays its tweens one after another.</summary>
    public class Sequence : Tween
    {
        readonly List<Tween> items = new List<Tween>();
        int index;

        internal Sequence() : base(null, 0f, null) { }

        public Sequence Append(Tween tween)
        {
            DOTween.tweens.Remove(tween);
            items.Add(tween);
            return this;
        }

        internal override float Advance(float dt)
        {
            for (; index < items.Count; index++)
            {
                dt = items[index].Advance(dt);
                if (dt < 0f) return dt;
            }
            return dt;
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> tweens = new List<Tween>();

        public static Sequence Sequence() => new Sequence();

        /// <summary>With complete, the tweens jump to their end and call OnComplete first.</summary>
        public static void Kill(object target, bool complete = false)
        {
            foreach (var tween in tweens.ToArray())
            {
                if (!Equals(tween.target, target)) continue;
                if (complete) tween.Advance(float.PositiveInfinity);
                tween.End(complete);
            }
        }

        internal static void Tick(float dt)
        {
            foreach (var tween in tweens.ToArray())
                if (tweens.Contains(tween) && tween.Advance(dt) >= 0f) tween.End(true);
        }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, Action callback) => new Tween(null, delay, null).OnComplete(callback);
    }

    public static class ShortcutExtensions
    {
        public static void DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        public static Tween DOValue(this Slider slider, float to, float duration) =>
            new Tween(slider, duration, () => { float from = slider.value; return e => slider.value = from + (to - from) * e; });

        public static Tween DOScale(this Transform t, Vector3 to, float duration) =>
            new Tween(t, duration, () => { var from = t.localScale; return e => t.localScale = from + (to - from) * e; });

        /// <summary>Swings around the start scale, dying away to it; elasticity scales the swings back.</summary>
        public static Tween DOPunchScale(this Transform t, Vector3 punch, float duration, int vibrato, float elasticity) =>
            new Tween(t, duration, () =>
            {
                var from = t.localScale;
                return e =>
                {
                    float swing = Mathf.Sin(e * vibrato * (float)Math.PI);
                    t.localScale = from + punch * ((swing < 0f ? swing * elasticity : swing) * (1f - e));
                };
            });

        public static Tween DOFade(this Graphic g, float to, float duration) =>
            new Tween(g, duration, () => { float from = g.color.a; return e => g.color.a = from + (to - from) * e; });

        public static Tween DOColor(this Graphic g, Color to, float duration) =>
            new Tween(g, duration, () =>
            {
                var from = g.color;
                return e => g.color = new Color(from.r + (to.r - from.r) * e, from.g + (to.g - from.g) * e,
                    from.b + (to.b - from.b) * e, from.a + (to.a - from.a) * e);
            });
    }
}
