/*
 * Flashes a full-screen image to a colour and back once, as an awaitable the caller can cancel or
 * ask to complete, without blocking input.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Naninovel;
using Naninovel.UI;

namespace MyProject.UI
{
    /// <summary>
    /// 画面全体を一瞬フラッシュさせる演出（漫画のシュッ！、衝撃など）を行うUI
    /// </summary>
    public class ScreenFlashUI : CustomUI
    {
        [Tooltip("画面全体を覆うフラッシュ用の画像")]
        public Image flashImage;

        protected override void Awake()
        {
            base.Awake();
            if (flashImage != null)
            {
                // Starts fully transparent, so nothing covers the screen until a flash runs.
                flashImage.color = new Color(0, 0, 0, 0);
                flashImage.raycastTarget = false; // フラッシュ中もゲーム操作は阻害しない
            }
        }

        public async Awaitable FlashAsync(Color flashColor, float duration, AsyncToken token = default)
        {
            if (flashImage == null) return;

            // A new flash takes over the image; the earlier call then sees its tween inactive,
            // stops waiting and leaves the image alone.
            flashImage.DOKill();
            Color startColor = flashColor;
            startColor.a = 0;
            flashImage.color = startColor;

            // フラッシュのシーケンス：指定時間の半分でいきなり光り、すぐ戻す（シュッ、という即時感）
            float flashTime = duration / 2f;

            // A two-loop yoyo splits the duration: 0.4 s gives 0.2 s fading in and 0.2 s fading
            // back out.
            var tween = flashImage.DOColor(flashColor, flashTime).SetLoops(2, LoopType.Yoyo).SetEase(Ease.InOutQuad);

            try
            {
                // Waits one frame at a time until the tween ends or the token reports cancellation
                // or a completion request.
                while (tween.IsActive() && tween.IsPlaying() && token.EnsureNotCanceledOrCompleted())
                {
                    await Async.NextFrame(token);
                }
            }
            finally
            {
                // While this flash's own tween still runs (cancelled or asked to complete), leave the
                // image fully transparent; a newer flash that took the image over is left alone.
                if (flashImage != null && tween.IsActive())
                {
                    flashImage.DOKill();
                    flashImage.color = new Color(flashColor.r, flashColor.g, flashColor.b, 0);
                }
            }
        }
    }
}
