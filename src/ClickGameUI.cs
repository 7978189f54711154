/*
 * Runs a tap minigame: each tap raises an affection counter, plays a random voice, spawns a
 * particle at the pointer, tweens a gauge and swaps the CG sprite through up to two stages.
 * Showing the UI turns off script skip and resets the counter, gauge and CG. OnClickScreen reads
 * the pointer position and passes it to ProcessClick, which drives the other steps. Reaching the
 * maximum, or pressing skip, leads to OnGameClear, which hides the UI and resumes the main script
 * track if it is not playing.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Naninovel;
using Naninovel.UI;

namespace MyProject.UI
{
    public class ClickGameUI : CustomUI
    {
        [Tooltip("好感度の最大値")]
        public int maxAffection = 100;
        [Tooltip("1クリックあたりの上昇値")]
        public int clickIncrement = 5;

        [Header("基本設定")]
        [Tooltip("好感度を表示するスライダー")]
        public Slider gaugeSlider;

        [Header("CG切り替え設定")]
        [Tooltip("CGを表示しているImageコンポーネント")]
        public Image cgImage;
        [Tooltip("初期状態のCG")]
        public Sprite initialCg;
        [Tooltip("第1段階のCG")]
        public Sprite stage1Cg;
        [Tooltip("第2段階のCG")]
        public Sprite stage2Cg;
        [Tooltip("第1段階に切り替わる好感度の閾値")]
        public int stage1Threshold = 33;
        [Tooltip("第2段階に切り替わる好感度の閾値")]
        public int stage2Threshold = 66;

        [Header("演出設定")]
        [Tooltip("クリック時にランダムで鳴らすボイス（複数登録可）")]
        public AudioClip[] touchVoices;
        [Tooltip("クリック時に生成するパーティクル(Prefab)")]
        public GameObject clickParticlePrefab;
        [Tooltip("ゲージを揺らすアニメーションの強さ")]
        public float gaugePunchStrength = 0.1f;
        [Tooltip("クリック時にCGをわずかに揺らす強さ")]
        public float cgClickPunchStrength = 0.02f;

        /// <summary>
        /// Taken from this object or added in Awake, so PlayClickSound only finds it null if Awake
        /// has not run.
        /// </summary>
        private AudioSource audioSource;
        /// <summary>
        /// Not clamped to maxAffection: with max 100 and increment 30, the fourth tap goes from 90
        /// to 120.
        /// </summary>
        private int currentAffection = 0;
        /// <summary>
        /// Only rises during a round and drops back to 0 only when the UI is shown again.
        /// </summary>
        private int currentCgStage = 0; // 0: 初期, 1: 第1段階, 2: 第2段階

        protected override void Awake()
        {
            base.Awake();
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }

            var audioManager = Engine.GetService<IAudioManager>();
            if (audioManager != null)
            {
                // Sends click voices through the Naninovel voice mixer group instead of the
                // default output.
                audioSource.outputAudioMixerGroup = audioManager.GetGroup(audioManager.Configuration.VoiceGroupPath);
            }
        }
        
        protected override void HandleVisibilityChanged(bool visible)
        {
            base.HandleVisibilityChanged(visible);
            
            if (visible)
            {
                var playerService = Engine.GetService<IScriptPlayer>();
                if (playerService != null)
                {
                    playerService.SetSkip(false);
                }

                // Resetting on show makes each display a new round, even if a previous round was
                // left unfinished.
                currentAffection = 0;
                currentCgStage = 0;

                if (gaugeSlider != null)
                {
                    gaugeSlider.value = 0;
                }
                // When initialCg is missing, the sprite and colour left from the previous round
                // stay.
                if (cgImage != null && initialCg != null)
                {
                    cgImage.sprite = initialCg;
                    cgImage.color = Color.white;
                }
            }
        }

        /// <summary>
        /// 画面全体をクリックした時に呼び出されます
        /// （Canvas上に透明なButtonを敷いてOnClickScreen()を割り当ててください）
        /// </summary>
        public void OnClickScreen()
        {
            Vector2 clickPos = Vector2.zero;
            // The mouse is checked before the touchscreen; with neither device, or no touch in
            // progress, the position stays (0,0), the bottom-left corner.
            if (UnityEngine.InputSystem.Mouse.current != null)
                clickPos = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
            else if (UnityEngine.InputSystem.Touchscreen.current != null)
            {
                if (UnityEngine.InputSystem.Touchscreen.current.touches.Count > 0)
                    clickPos = UnityEngine.InputSystem.Touchscreen.current.primaryTouch.position.ReadValue();
            }

            ProcessClick(clickPos);
        }

        private void ProcessClick(Vector2 clickPos)
        {
            // Once full, taps do nothing, so a round schedules the delayed clear only once.
            if (currentAffection >= maxAffection) return;

            // 感度上昇
            currentAffection += clickIncrement;

            // 演出
            PlayClickSound();
            SpawnParticle(clickPos);
            UpdateGaugeAnimated();

            // The tap that reaches the maximum skips the CG punch and stage check, so the CG never
            // changes on the final tap.
            if (currentAffection < maxAffection)
            {
                AnimateCgOnClick();
                CheckCgChange();
            }

            if (currentAffection >= maxAffection)
            {
                DOVirtual.DelayedCall(0.5f, OnGameClear); // 100%になったら少し待ってクリア処理
            }
        }

        private void UpdateGaugeAnimated()
        {
            if (gaugeSlider != null)
            {
                // A fraction of the maximum, e.g. 35 / 100 = 0.35, so the slider is meant to run
                // from 0 to 1.
                float targetValue = (float)currentAffection / maxAffection;
                gaugeSlider.DOValue(targetValue, 0.3f).SetEase(Ease.OutQuad);
                
                // クリックでゲージが揺れる（現在アクティブなアニメーションはKillして新しく行う）
                gaugeSlider.transform.DOKill(true);
                gaugeSlider.transform.localScale = Vector3.one;
                gaugeSlider.transform.DOPunchScale(Vector3.one * gaugePunchStrength, 0.3f, 10, 1f).SetEase(Ease.OutQuad);
            }
        }

        private void CheckCgChange()
        {
            if (cgImage == null) return;

            Sprite targetSprite = null;

            // Stage 2 is tested first, so a jump past both thresholds goes straight to stage 2.
            // With thresholds 33 and 66 and increment 40, taps give 40 (stage 1) then 80 (stage
            // 2); with increment 70, the first tap goes straight to stage 2. With stage2Cg unset,
            // stage 2 is never reached.
            if (currentCgStage < 2 && currentAffection >= stage2Threshold && stage2Cg != null)
            {
                currentCgStage = 2;
                targetSprite = stage2Cg;
            }
            else if (currentCgStage < 1 && currentAffection >= stage1Threshold && stage1Cg != null)
            {
                currentCgStage = 1;
                targetSprite = stage1Cg;
            }

            if (targetSprite != null)
            {
                cgImage.sprite = targetSprite;
                cgImage.transform.DOKill(true);
                cgImage.transform.localScale = Vector3.one;
                // This larger fixed punch marks the stage change; it replaces the smaller tap
                // punch that AnimateCgOnClick started just before.
                cgImage.transform.DOPunchScale(Vector3.one * 0.05f, 0.3f, 5, 1f);
            }
        }

        private void AnimateCgOnClick()
        {
            if (cgImage != null)
            {
                // The same complete-and-reset step as for the gauge, so each tap starts its punch
                // from scale one.
                cgImage.transform.DOKill(true);
                cgImage.transform.localScale = Vector3.one;
                cgImage.transform.DOPunchScale(Vector3.one * cgClickPunchStrength, 0.2f, 5, 1f);
            }
        }

        private void PlayClickSound()
        {
            if (audioSource != null && touchVoices != null && touchVoices.Length > 0)
            {
                // The integer overload excludes its upper bound, so any index from 0 to Length - 1
                // can be picked.
                int randomIndex = Random.Range(0, touchVoices.Length);
                AudioClip voice = touchVoices[randomIndex];
                if (voice != null)
                {
                    // Stopping first cuts off the previous voice, so fast taps never overlap.
                    audioSource.Stop();
                    audioSource.clip = voice;
                    audioSource.Play();
                }
            }
        }

        private void SpawnParticle(Vector2 screenPos)
        {
            if (clickParticlePrefab != null)
            {
                // Prefab化されたUIパーティクルを生成。
                // 画面座標からWorld座標に変換（ScreenSpace-OverlayならスクリーンピクセルそのものがWorldなのでそのまま設定すればOK）
                GameObject particle = Instantiate(clickParticlePrefab, this.transform);
                RectTransform rt = particle.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // A UI particle is placed directly at the screen pixel position.
                    rt.position = screenPos;
                }
                else
                {
                    // 3Dパーティクルの場合
                    Camera cam = Camera.main;
                    if (cam != null)
                    {
                        // A 3D particle is placed 10 units in front of the main camera; with no
                        // main camera it keeps the prefab position relative to this UI.
                        Vector3 worldPos = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, 10f));
                        particle.transform.position = worldPos;
                    }
                }
                
                // 自動破棄
                Destroy(particle, 2f);
            }
        }

        public void OnClickSkip()
        {
            // Skipping clears right away, without the half-second delay.
            OnGameClear();
        }

        private void OnGameClear()
        {
            // ミニゲーム終了
            Hide();
            
            var playerService = Engine.GetService<IScriptPlayer>();
            // Resume is only called when the main track exists and is not already playing.
            if (playerService != null && playerService.MainTrack != null && !playerService.MainTrack.Playing)
            {
                playerService.MainTrack.Resume();
            }
        }
    }
}
