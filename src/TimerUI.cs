/*
 * Counts a timer down each frame and drains a filled bar from full to empty. It also shakes a
 * target sideways during the last seconds. StartTimer resets the countdown, bar and position, then
 * shows the UI. Update subtracts frame time until zero and then hides the UI, while StopTimer
 * halts early. Awake captures the resting position once, and every reset returns to it.
 */
using UnityEngine;
using UnityEngine.UI;
using Naninovel.UI;

namespace MyProject.UI
{
    public class TimerUI : CustomUI
    {
        [Tooltip("残り時間を表示するImage (Image TypeをFilledにする)")]
        [SerializeField] private Image timerBar = null;

        [Tooltip("揺らす対象のRectTransform (バー全体など)")]
        [SerializeField] private RectTransform shakeTarget = null;

        [Tooltip("残り時間がこの秒数以下になったら揺らす")]
        [SerializeField] private float shakeThreshold = 1.0f;

        [Tooltip("揺れの強さ（ピクセル）")]
        [SerializeField] private float shakeIntensity = 10f;

        [Tooltip("揺れの速さ")]
        [SerializeField] private float shakeSpeed = 50f;

        private float totalTime;
        private float currentTime;
        private bool isRunning;
        /// <summary>
        /// Shake offsets are added to this stored position rather than the current one, so the
        /// target never drifts.
        /// </summary>
        private Vector3 originalPosition;

        protected override void Awake ()
        {
            base.Awake();
            
            if (shakeTarget != null)
            {
                // 最初の位置を記憶しておく
                originalPosition = shakeTarget.localPosition;
            }
        }

        public void StartTimer (float time)
        {
            totalTime = time;
            currentTime = time;
            isRunning = true;

            // 位置を元に戻してから表示
            if (shakeTarget != null)
            {
                shakeTarget.localPosition = originalPosition;
            }

            if (timerBar != null) timerBar.fillAmount = 1f;

            Show();
        }

        public void StopTimer ()
        {
            isRunning = false;

            // 位置を元に戻す
            if (shakeTarget != null)
            {
                shakeTarget.localPosition = originalPosition;
            }

            Hide();
        }

        private void Update ()
        {
            if (!isRunning) return;

            // Time.deltaTime is scaled time, so a time scale of zero freezes the countdown.
            currentTime -= Time.deltaTime;
            if (currentTime <= 0f)
            {
                currentTime = 0f;
                isRunning = false;
                Hide();
            }

            if (timerBar != null)
            {
                // Remaining fraction of the total: for example, 3 s left of 10 gives 0.3.
                timerBar.fillAmount = currentTime / totalTime;
            }

            // 残り時間がしきい値(秒)以下なら振動させる
            if (currentTime <= shakeThreshold && currentTime > 0f)
            {
                if (shakeTarget != null)
                {
                    // サインカーブで左右に振る
                    float offset = Mathf.Sin(Time.time * shakeSpeed) * shakeIntensity;
                    shakeTarget.localPosition = originalPosition + new Vector3(offset, 0f, 0f);
                }
            }
            else
            {
                // しきい値より上にいる場合は位置を戻しておく
                if (shakeTarget != null && shakeTarget.localPosition != originalPosition)
                {
                    shakeTarget.localPosition = originalPosition;
                }
            }
        }
    }
}
