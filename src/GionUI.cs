/*
 * Spawns onomatopoeia pieces, either outlined text or random sprites, at random spots inside a
 * spawn area on a repeating timer; each piece pops in, pulses to a tempo, fades out and destroys
 * itself. StartGion shows the UI, stores its arguments in the current* fields and restarts a
 * coroutine that reads those fields on every pass to spawn one piece and wait. activeGions holds
 * the live pieces for the overlap check and for cleanup. StopGion and OnDestroy kill the tweens
 * and free each piece's material copy. The settings are written to the Naninovel game state and,
 * on load, spawning is restarted or cleared.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;
using System.Collections.Generic;
using Naninovel;
using Naninovel.UI;

namespace MyProject.UI
{
    public class GionUI : CustomUI
    {
        [Tooltip("デフォルトの画像リスト（pattern指定がない場合に使用されます）")]
        [SerializeField] private List<Sprite> gionSprites = new List<Sprite>();

        [System.Serializable]
        public class ImagePattern
        {
            [Tooltip("パターン名（Naninovelコマンドから指定する名前）")]
            public string patternName;
            [Tooltip("このパターンでランダム出現させる画像のリスト")]
            public List<Sprite> sprites = new List<Sprite>();
        }

        [Tooltip("パターン名で切り替える画像リストの登録")]
        [SerializeField] private List<ImagePattern> imagePatterns = new List<ImagePattern>();
        [Tooltip("擬音テキストのプレハブ（TextMeshProUGUIが含まれていること）")]
        [SerializeField] private RectTransform gionPrefab;
        [Tooltip("画像表示用のプレハブ（Imageコンポーネントが含まれていること）")]
        [SerializeField] private RectTransform imagePrefab;
        [Tooltip("擬音を発生させるエリア（画面上半分に設定したRectTransformなど）")]
        [SerializeField] private RectTransform spawnArea;
        
        [Tooltip("デフォルトの縁取りの太さ（0〜1程度）")]
        [SerializeField] private float outlineWidth = 0.2f;
        [Tooltip("他の擬音との最小距離（ピクセル）。重なりを防ぐための距離です")]
        [SerializeField] private float minSpawnDistance = 200f;

        /// <summary>
        /// Loop condition of SpawnRoutine and saved with the state; clearing it alone would only
        /// end the loop after the current wait.
        /// </summary>
        private bool isSpawning = false;
        private string currentText = "";
        private Color currentColor = Color.white;
        private Color currentOutlineColor = Color.black;
        /// <summary>
        /// Length of each half-pulse, so the pulse phase lasts four times this value.
        /// </summary>
        private float currentTempo = 0.5f;
        private bool currentIsImageMode = false;
        /// <summary>
        /// Base wait between spawns; in random mode it spans 0.5 to 1.5 times this, e.g. 1.0 gives
        /// 0.5 to 1.5 s.
        /// </summary>
        private float currentSpawnInterval = 1.0f;
        private bool currentIsFixedInterval = false;
        private string currentPattern = "";
        
        private Coroutine spawnCoroutine;
        /// <summary>
        /// Entries can become destroyed objects, so every loop over it checks for null.
        /// </summary>
        private List<GameObject> activeGions = new List<GameObject>();

        protected override void Awake()
        {
            base.Awake();
            // プレハブは表示させない
            if (gionPrefab != null) gionPrefab.gameObject.SetActive(false);
            if (imagePrefab != null) imagePrefab.gameObject.SetActive(false);
        }

        public void StartGion(string text, Color color, Color outlineColor, float tempo, bool isImageMode = false, float spawnInterval = 1.0f, bool isFixedInterval = false, string pattern = "")
        {
            Show(); // UI全体を表示
            
            currentText = text;
            currentColor = color;
            currentOutlineColor = outlineColor;
            currentTempo = tempo;
            currentIsImageMode = isImageMode;
            currentSpawnInterval = spawnInterval;
            currentIsFixedInterval = isFixedInterval;
            currentPattern = pattern;

            // Stopping the old coroutine keeps one spawn loop running; calling again while active
            // swaps the settings and spawns a piece at once.
            if (spawnCoroutine != null)
            {
                StopCoroutine(spawnCoroutine);
                spawnCoroutine = null;
            }

            isSpawning = true;
            spawnCoroutine = StartCoroutine(SpawnRoutine());
        }

        /// <summary>
        /// With clearActive false, pieces already spawned keep their sequences and remove
        /// themselves when those finish.
        /// </summary>
        public void StopGion(bool clearActive = false)
        {
            Hide(); // UI全体を非表示
            
            isSpawning = false;
            if (spawnCoroutine != null)
            {
                StopCoroutine(spawnCoroutine);
                spawnCoroutine = null;
            }

            if (clearActive)
            {
                foreach (var gion in activeGions)
                {
                    if (gion != null)
                    {
                        // Kills the sequence, whose target is the piece's GameObject, without
                        // completing it, so its OnComplete cannot remove items from the list
                        // during this foreach.
                        DOTween.Kill(gion);
                        gion.transform.DOKill();
                        var tmp = gion.GetComponent<TextMeshProUGUI>();
                        if (tmp != null)
                        {
                            tmp.DOKill();
                            // Frees the material copy made for this piece at spawn.
                            Destroy(tmp.fontMaterial);
                        }
                        var img = gion.GetComponent<Image>();
                        if (img != null) img.DOKill();
                        Destroy(gion);
                    }
                }
                activeGions.Clear();
            }
        }

        private System.Collections.IEnumerator SpawnRoutine()
        {
            // The first piece appears immediately; the interval settings are read again on each
            // pass.
            while (isSpawning)
            {
                // 擬音を生成
                SpawnSingleGion();

                // 指定された間隔で待機
                float waitTime = currentIsFixedInterval 
                    ? currentSpawnInterval 
                    : Random.Range(currentSpawnInterval * 0.5f, currentSpawnInterval * 1.5f);

                yield return new WaitForSeconds(waitTime);
            }
        }

        private void SpawnSingleGion()
        {
            // Without a spawn area or template nothing appears, but the loop keeps running.
            if (spawnArea == null) return;
            
            RectTransform targetPrefab = currentIsImageMode ? imagePrefab : gionPrefab;
            if (targetPrefab == null) return;

            // プレハブから生成
            RectTransform gion = Instantiate(targetPrefab, spawnArea);
            gion.gameObject.SetActive(true);
            // Added before placement; the overlap check skips the piece itself.
            activeGions.Add(gion.gameObject);

            // 画像モードなら画像をランダムに設定する
            if (currentIsImageMode)
            {
                var img = gion.GetComponent<Image>();
                if (img != null)
                {
                    List<Sprite> targetSprites = gionSprites;
                    if (!string.IsNullOrEmpty(currentPattern))
                    {
                        var pattern = imagePatterns.Find(p => p.patternName == currentPattern);
                        if (pattern != null && pattern.sprites != null && pattern.sprites.Count > 0)
                        {
                            targetSprites = pattern.sprites;
                        }
                        else
                        {
                            Debug.LogWarning($"[GionUI] パターン '{currentPattern}' が見つからないか、画像が登録されていません。デフォルトの画像を使用します。");
                        }
                    }

                    if (targetSprites != null && targetSprites.Count > 0)
                    {
                        Sprite randomSprite = targetSprites[Random.Range(0, targetSprites.Count)];
                        img.sprite = randomSprite;
                        img.color = currentColor;
                        // Sizes the image to the sprite's pixels; with no sprites available the
                        // clone keeps the prefab's sprite and colour.
                        img.SetNativeSize();
                    }
                }
            }
            else // テキストモードなら文字をセットして縁取りをつける
            {
                var tmp = gion.GetComponent<TextMeshProUGUI>();
                if (tmp != null)
                {
                    tmp.text = currentText;
                    tmp.color = currentColor;
                    
                    tmp.fontStyle = FontStyles.Bold;
                    // Each text piece gets its own material copy, so changing the outline does not
                    // affect the shared font material or other pieces; the copy goes with the piece.
                    tmp.fontMaterial = new Material(tmp.fontSharedMaterial);
                    tmp.fontMaterial.EnableKeyword("OUTLINE_ON");
                    tmp.fontMaterial.SetFloat("_OutlineWidth", outlineWidth);
                    tmp.fontMaterial.SetColor("_OutlineColor", currentOutlineColor);
                }
            }

            // ランダムな角度とサイズ、位置を指定
            float randomRot = Random.Range(-30f, 30f);
            // Up to ten random spots are tried; if all are within minSpawnDistance of a piece, the
            // last one is used anyway, so a crowded area still overlaps. Spots come from
            // spawnArea.rect, which is relative to its pivot, so they line up with
            // anchoredPosition when the prefab's anchors meet at that pivot.
            Vector2 startPos = Vector2.zero;

            // 他のオブジェクトと重ならないように位置を決める（最大10回試行）
            for (int i = 0; i < 10; i++)
            {
                float posX = Random.Range(spawnArea.rect.xMin, spawnArea.rect.xMax);
                float posY = Random.Range(spawnArea.rect.yMin, spawnArea.rect.yMax);

                startPos = new Vector2(posX, posY);

                bool isOverlapping = false;
                foreach (var activeGion in activeGions)
                {
                    if (activeGion != null && activeGion != gion.gameObject)
                    {
                        var activeRt = activeGion.GetComponent<RectTransform>();
                        if (activeRt != null && Vector2.Distance(startPos, activeRt.anchoredPosition) < minSpawnDistance)
                        {
                            isOverlapping = true;
                            break;
                        }
                    }
                }

                if (!isOverlapping) break;
            }
            
            gion.anchoredPosition = startPos;
            gion.localEulerAngles = new Vector3(0, 0, randomRot);
            
            // 初期状態はゼロサイズから（ピクッとしたアニメ用）
            gion.localScale = Vector3.zero;
            
            // Sequenceを作る
            Sequence seq = DOTween.Sequence();
            // Targeting the GameObject lets DOTween.Kill(gion) in StopGion and OnDestroy find this
            // sequence.
            seq.SetTarget(gion.gameObject);

            float baseSize = Random.Range(1.0f, 1.2f);
            Vector3 scale1 = Vector3.one * baseSize;
            // The peak is 1.2 times the base size, e.g. 1.1 pulses to 1.32. Four yoyo loops give
            // two out-and-back pulses ending at the base size; with tempo 0.5 a piece lives 0.3 +
            // 2.0 + 0.5 = 2.8 s.
            Vector3 scale2 = scale1 * 1.2f;

            // 1. ポンッと出る (Backイージング)
            seq.Append(gion.DOScale(scale1, 0.3f).SetEase(Ease.OutBack));
            
            // 2. BPmに合わせてドクドクする
            seq.Append(gion.DOScale(scale2, currentTempo)
                   .SetLoops(4, LoopType.Yoyo)
                   .SetEase(Ease.InOutSine));
            
            // 3. 踊り終わったら徐々に消える（フェードアウト＋スケールダウン）
            if (currentIsImageMode)
            {
                // Fades the image's alpha, or shrinks the piece to nothing if it has no Image.
                var img = gion.GetComponent<Image>();
                if (img != null)
                    seq.Append(img.DOFade(0f, 0.5f));
                else
                    seq.Append(gion.DOScale(Vector3.zero, 0.5f));
            }
            else
            {
                var tmp = gion.GetComponent<TextMeshProUGUI>();
                if (tmp != null)
                    seq.Append(tmp.DOFade(0f, 0.5f));
                else
                    seq.Append(gion.DOScale(Vector3.zero, 0.5f));
            }

            // 完了時にオブジェクトを削除
            seq.OnComplete(() => 
            {
                // On normal completion the piece removes itself from the list and frees its
                // material copy before it is destroyed.
                activeGions.Remove(gion.gameObject);
                var tmp = gion.GetComponent<TextMeshProUGUI>();
                if (tmp != null) Destroy(tmp.fontMaterial);
                Destroy(gion.gameObject);
            });
        }

        /// <summary>
        /// Tweens are killed and material copies destroyed here, but objects are not destroyed,
        /// since they are children and go down with this object.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // オブジェクト破棄時に、動いている擬音をすべて止める
            foreach (var gion in activeGions)
            {
                if (gion != null)
                {
                    DOTween.Kill(gion);
                    gion.transform.DOKill();
                    var tmp = gion.GetComponent<TextMeshProUGUI>();
                    if (tmp != null)
                    {
                        tmp.DOKill();
                        Destroy(tmp.fontMaterial);
                    }
                    var img = gion.GetComponent<Image>();
                    if (img != null) img.DOKill();
                }
            }
        }

        [System.Serializable]
        public class GionState
        {
            public bool isSpawning;
            public string currentText;
            /// <summary>
            /// Colours are stored as RGBA hex without a leading '#', which is why loading adds one
            /// before parsing.
            /// </summary>
            public string currentColorHtml;
            public string currentOutlineColorHtml;
            public float currentTempo;
            public bool currentIsImageMode;
            public float currentSpawnInterval;
            public bool currentIsFixedInterval;
            public string currentPattern;
        }

        protected override void SerializeState(GameStateMap stateMap)
        {
            base.SerializeState(stateMap);
            var state = new GionState
            {
                isSpawning = isSpawning,
                currentText = currentText,
                currentColorHtml = ColorUtility.ToHtmlStringRGBA(currentColor),
                currentOutlineColorHtml = ColorUtility.ToHtmlStringRGBA(currentOutlineColor),
                currentTempo = currentTempo,
                currentIsImageMode = currentIsImageMode,
                currentSpawnInterval = currentSpawnInterval,
                currentIsFixedInterval = currentIsFixedInterval,
                currentPattern = currentPattern
            };
            // Saved under one fixed key, which DeserializeState reads back.
            stateMap.SetState(state, "GionUI_State");
        }

        protected override Awaitable DeserializeState(GameStateMap stateMap)
        {
            base.DeserializeState(stateMap);
            var state = stateMap.GetState<GionState>("GionUI_State");
            if (state != null)
            {
                Color parsedColor = Color.white;
                Color parsedOutlineColor = Color.black;
                ColorUtility.TryParseHtmlString("#" + state.currentColorHtml, out parsedColor);
                ColorUtility.TryParseHtmlString("#" + state.currentOutlineColorHtml, out parsedOutlineColor);

                // A running spawner is restarted with a new coroutine; pieces on screen at save
                // time are not recreated. With spawning off or no saved state, every live piece is
                // cleared.
                if (state.isSpawning)
                {
                    StartGion(state.currentText, parsedColor, parsedOutlineColor, state.currentTempo, state.currentIsImageMode, state.currentSpawnInterval, state.currentIsFixedInterval, state.currentPattern);
                }
                else
                {
                    StopGion(true);
                }
            }
            else
            {
                StopGion(true);
            }
            return Async.Completed;
        }
    }
}
