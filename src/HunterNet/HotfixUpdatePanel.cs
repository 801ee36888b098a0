/*
 * Builds and drives a full-screen overlay that reports the startup hotfix check and resource
 * update, and exposes static flags that the startup gate polls. The live instance registers itself
 * in Awake, builds its UI in Start and subscribes to the hotfix and asset events. Those callbacks
 * set two completion flags, and TryFinishCheck shows the final state only once both are set.
 * Update animates the bar while checking and hides the panel when the auto-close time passes, and
 * that hiding is what the gate waits for. A failed resource update shows a retry button that
 * reruns only the resource side.
 */
using HunterRes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HunterNet
{
    /// <summary>
    /// 热更新 / 资源更新统一面板。
    ///
    /// 两个阶段分开显示：
    ///   1) 检查阶段：进度条来回动画，只表示正在检查，不代表正在下载；
    ///   2) 真实资源下载：只有 totalBytes > 0 才显示已下载 / 总量与进度。
    /// 失败时显示重试按钮。
    /// </summary>
    public class HotfixUpdatePanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several panels wake, the last one wins, and every static member below
        /// reads through it and treats null as no panel.
        /// </summary>
        public static HotfixUpdatePanel Instance { get; private set; }

        // ---- 启动热更门 ----
        // 热更判断(A)与资源更新(B)两路并行，两者都完成才算结束。
        public static bool IsSettled => Instance != null && Instance._hotfixDone && Instance._resDone;
        // 只有资源服务真正就绪时才算成功。
        public static bool GateSucceeded => Instance != null && Instance._resHealthy;
        // 当前资源更新已下载的字节数。
        // HotfixStartupGate 据此判断“下载仍在进行”→ 顺延超时。
        public static long DownloadedBytes => Instance == null ? 0 : Instance._curBytes;
        /// <summary>
        /// A missing instance or an unbuilt root counts as closed.
        /// </summary>
        public static bool IsClosed => Instance == null || Instance._root == null || !Instance._root.activeSelf;

        /// <summary>
        /// Does nothing before Start has built the UI, because _root is still null then.
        /// </summary>
        public static void ShowGate()
        {
            if (Instance == null || Instance._root == null)
                return;
            // 门必须显式打开，不能依赖面板原有的激活状态。
            Instance._root.SetActive(true);
            Instance.BeginGate();
        }

        /// <summary>
        /// Copies the two completion flags from the current bootstrap and asset state, because
        /// their finish events may have fired before the gate opened.
        /// </summary>
        private void BeginGate()
        {
            _hotfixDone = HotfixBootstrap.CheckFinished;
            _resDone = AssetService.Ready;
            if (AssetService.Ready)
                _resHealthy = true;
            if (_hotfixDone && _resDone)
            {
                // 两路早已完成：短暂提示后关闭
                _stage = Stage.Done;
                _hadWork = false;
                SetBarVisible(false);
                _progress = 1f;
                RefreshBar();
                SetState(AssetService.Ready ? "当前已是最新版本" : "更新完成", "即将进入游戏");
                // The already-finished path closes after 0.4 s, shorter than the 0.9 s or 1.2 s
                // that TryFinishCheck uses when results arrive later.
                _autoCloseAt = Time.unscaledTime + 0.4f;
                return;
            }
            _stage = Stage.Checking;
            _hadWork = false;
            // Byte counts restart at zero, and stamping _lastAnimAt lets Update's checking
            // animation run, since that animation stays idle while the value is -1.
            _curBytes = 0; _totalBytes = 0;
            SetBarVisible(true);
            _lastAnimAt = Time.unscaledTime;
            SetState("正在检查更新...", "请稍候，正在连接更新服务器");
        }

        public static void HideGate(bool force)
        {
            if (Instance == null || Instance._root == null)
                return;
            // With force false, this only hides a panel that is still checking or downloading, so
            // Done and Failed screens keep their own auto-close timers. Force, used by the gate on
            // timeout, hides the panel in any stage and cancels any pending auto-close.
            if (force || Instance._stage == Stage.Checking || Instance._stage == Stage.Working)
            {
                Instance._autoCloseAt = -1;
                Instance._root.SetActive(false);
            }
        }

        /// <summary>
        /// Checking animates the bar, Working shows real byte progress, and Done and Failed show
        /// results and schedule their own close.
        /// </summary>
        private enum Stage { Checking, Working, Done, Failed }

        private Stage _stage = Stage.Checking;
        private bool _hotfixDone;   // 热更代码判断（A）这一路是否已完成
        private bool _resDone;      // 资源更新（B）这一路是否已完成（成败都算结束）
        private bool _hadWork;      // 真的加载过热更代码 才显示“更新完成”
        private bool _resHealthy;   // 资源服务是否真正就绪
        /// <summary>
        /// Fill fraction from 0 to 1 that RefreshBar turns into a width.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Copied straight from the download progress event; the total stays 0 outside a real
        /// download.
        /// </summary>
        private long _curBytes;
        private long _totalBytes;
        private string _hotfixNote = "";

        private GameObject _root;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _state;
        private TextMeshProUGUI _detail;
        private RectTransform _barFill;
        private Button _retry;
        private GameObject _barGo;

        void Awake() { Instance = this; }

        /// <summary>
        /// The UI is hidden right after it is built, so nothing shows until ShowGate. BeginGate
        /// reads state directly, which covers events raised before these subscriptions.
        /// </summary>
        void Start()
        {
            BuildUI();
            _root.SetActive(false);
            HotfixBootstrap.OnHotfixFinished += OnHotfixFinished;
            AssetService.OnDownloadProgress += OnResProgress;
            AssetService.OnUpdateFinished += OnResFinished;
        }

        /// <summary>
        /// The events are static, so without these removals they would keep referencing and calling
        /// into this destroyed panel.
        /// </summary>
        void OnDestroy()
        {
            HotfixBootstrap.OnHotfixFinished -= OnHotfixFinished;
            AssetService.OnDownloadProgress -= OnResProgress;
            AssetService.OnUpdateFinished -= OnResFinished;
        }

        // ---------- 两路结果到齐才亮 ----------

        private void OnHotfixFinished(int ver, string note)
        {
            _hotfixDone = true;
            _hotfixNote = note;
            // A positive version means hotfix code was loaded, and that later selects the "update
            // finished" wording and a full visible bar. Version 0 or -1 leaves _hadWork unchanged.
            if (ver > 0) { _hadWork = true; SetState("热更代码 v" + ver + " 已加载", ""); }
            else if (!string.IsNullOrEmpty(note) && note.Contains("已下载")) { SetState("热更代码已检查", ""); }
            TryFinishCheck();
        }

        private void OnResProgress(long cur, long total)
        {
            // total>0 才是真下载字节；平时 0/0
            _curBytes = cur; _totalBytes = total;
            // Byte counts are stored even when the total is 0, but only a known total switches the
            // stage to Working and updates the display.
            if (_totalBytes > 0)
            {
                _stage = Stage.Working;
                // The cast to float avoids integer division, and Clamp01 stops a count above the
                // total from overfilling the bar.
                _progress = Mathf.Clamp01((float)_curBytes / _totalBytes);
                RefreshBar();
                // Whole kilobytes: for example, 1,536,000 of 3,072,000 bytes shows 1500 KB / 3000
                // KB with a half-filled bar.
                SetState("正在更新资源... " + (_curBytes / 1024) + " KB / " + (_totalBytes / 1024) + " KB", "");
            }
        }

        private void OnResFinished(bool ok, string msg)
        {
            // A failed update still counts as finished, so IsSettled can become true;
            // GateSucceeded is what tells success from failure.
            _resDone = true;
            _resHealthy = ok;
            if (!ok)
            {
                // 资源更新失败必须告知玩家，并给出重试按钮。
                _stage = Stage.Failed;
                SetBarVisible(false);
                SetState("资源更新失败", msg);
                ShowRetry(true);
                // The failure screen hides itself after 5 s unless Retry cancels the timer, and
                // that hiding lets the gate proceed once the hotfix side is also done.
                _autoCloseAt = Time.unscaledTime + 5f;
            }
            TryFinishCheck();
        }

        // 两路都完成才亮最终状态。已完成路径短暂停留可告诉玩家正在进入登录页。
        private void TryFinishCheck()
        {
            // Runs after either side reports but acts only when both have. If resources failed, it
            // leaves the failure screen from OnResFinished untouched.
            if (!_hotfixDone || !_resDone) return;
            // 资源就绪才显示完成；失败已在 OnResFinished 中展示。
            if (_resHealthy)
            {
                _stage = Stage.Done;
                // The full bar stays visible only when hotfix code was actually loaded; otherwise
                // it is hidden.
                SetBarVisible(_hadWork);
                _progress = 1f;
                RefreshBar();
                SetState(_hadWork ? "更新完成" : "当前已是最新版本", "即将进入游戏");
                _autoCloseAt = Time.unscaledTime + (_hadWork ? 1.2f : 0.9f);
            }
        }

        private void SetState(string line1, string line2)
        {
            _title.text = line1;
            _detail.text = line2;
        }

        // 进度条只在需要展示时可见
        private void SetBarVisible(bool visible)
        {
            _barGo.SetActive(visible);
        }

        private void RefreshBar()
        {
            // The fill is pinned to the bar's left edge at full height, so only its width changes:
            // bar width × progress, for example 480 × 0.25 = 120.
            if (_barFill == null) return;
            var t = _barFill;
            var parent = (RectTransform)t.parent;
            t.sizeDelta = new Vector2(parent.rect.width * _progress, t.sizeDelta.y);
        }

        private void ShowRetry(bool show)
        {
            _retry.gameObject.SetActive(show);
        }

        void Update()
        {
            // 检查阶段进度条来回动画
            if (_stage == Stage.Checking && Time.unscaledTime > _lastAnimAt + 0.15f && _lastAnimAt > 0)
            {
                _lastAnimAt = Time.unscaledTime;
                _progress = Mathf.PingPong(_lastAnimAt * 0.8f, 1f);
                RefreshBar();
            }
            // 自动关闭
            if (_autoCloseAt > 0 && Time.unscaledTime >= _autoCloseAt)
            {
                // Reset before hiding so the close fires once; values of 0 or below mean nothing
                // is pending.
                _autoCloseAt = -1;
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Called from the retry button. It keeps the hotfix side marked done and clears only
        /// _resDone, which stays false until the next OnResFinished. Cancelling the auto-close
        /// keeps the panel open, so the gate keeps waiting until that report arrives or its
        /// deadline passes.
        /// </summary>
        public void Retry()
        {
            _autoCloseAt = -1;
            ShowRetry(false);
            _stage = Stage.Checking;
            _hotfixDone = true;   // 热更代码没问题，不用重测
            _resDone = false;     // 资源更新重新测试
            SetBarVisible(true);
            _lastAnimAt = Time.unscaledTime;
            _progress = 0f; _curBytes = 0; _totalBytes = 0;
            RefreshBar();
            SetState("正在重试...", "重新连接更新服务器");
            // The coroutine runs on this component, so it stops if this panel's GameObject is
            // destroyed or deactivated.
            StartCoroutine(AssetService.RunUpdate());
        }

        // ---- UI 构建 -------------
        private void BuildUI()
        {
            var rootGo = new GameObject("HotfixUpdateCanvas");
            rootGo.transform.SetParent(transform, false);
            var cv = rootGo.AddComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sort order is close to the 32767 maximum, so the overlay draws above canvases
            // with a lower order.
            cv.sortingOrder = 32000;
            var scaler = rootGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Scales from a 1920×1080 reference, weighting width and height equally.
            scaler.matchWidthOrHeight = 0.5f;

            _root = new GameObject("Panel", typeof(RectTransform));
            _root.transform.SetParent(rootGo.transform, false);
            var rt = (RectTransform)_root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var rootImg = _root.AddComponent<Image>();
            rootImg.color = new Color(0, 0, 0, 1);
            // The opaque full-screen backdrop takes no raycasts itself; the box and button images
            // keep their default raycast targets.
            rootImg.raycastTarget = false;

            // 提示框（黑底 + 灰色描边），进度条与文字都放在里面
            var box = new GameObject("Box", typeof(RectTransform));
            box.transform.SetParent(_root.transform, false);
            var boxRt = (RectTransform)box.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.3f);
            boxRt.anchorMax = new Vector2(0.5f, 0.3f);
            boxRt.sizeDelta = new Vector2(560, 260);
            // A 560×260 box centred at 30% of screen height and enlarged 1.2× to 672×312 reference
            // units; the children below are placed from its top edge.
            boxRt.localScale = new Vector3(1.2f, 1.2f, 1f);
            // 背景
            box.AddComponent<Image>().color = new Color(0, 0, 0, 1f);
            var outline = box.AddComponent<Outline>();
            outline.effectColor = new Color(0.35f, 0.35f, 0.4f, 1f);
            outline.effectDistance = new Vector2(2f, -2f);

            // 标题与说明文字
            _title = BuildTmpText(box.transform, "Title", "", 26, new Color(1f, 0.85f, 0.3f),
                anchorMin: new Vector2(0, 1), anchorMax: new Vector2(0, 1), pivot: new Vector2(0, 1),
                pos: new Vector2(0, -34), sizeDelta: new Vector2(520, 40), align: TextAlignmentOptions.Center);
            // The title and detail are pinned to the box's top-left, 520 wide, with centred text.
            // Wrapping is off, so a long failure message runs past the box.
            _detail = BuildTmpText(box.transform, "Detail", "", 15, new Color(0.72f, 0.72f, 0.75f),
                anchorMin: new Vector2(0, 1), anchorMax: new Vector2(0, 1), pivot: new Vector2(0, 1),
                pos: new Vector2(0, -92), sizeDelta: new Vector2(520, 24), align: TextAlignmentOptions.Center);

            // 进度条
            _barGo = new GameObject("Bar", typeof(RectTransform));
            _barGo.transform.SetParent(box.transform, false);
            var barRt = (RectTransform)_barGo.transform;
            // The bar sits 140 below the box top at 480×14, and its dark image is the track behind
            // the fill.
            barRt.anchorMin = new Vector2(0.5f, 1); barRt.anchorMax = new Vector2(0.5f, 1); barRt.pivot = new Vector2(0.5f, 1);
            barRt.anchoredPosition = new Vector2(0, -140);
            barRt.sizeDelta = new Vector2(480, 14);
            _barGo.AddComponent<Image>().color = new Color(0.2f, 0.2f, 0.25f, 1f);

            var fillGo = new GameObject("Fill", typeof(RectTransform));
            fillGo.transform.SetParent(_barGo.transform, false);
            var fillRt = (RectTransform)fillGo.transform;
            fillRt.anchorMin = new Vector2(0, 0); fillRt.anchorMax = new Vector2(0, 1); fillRt.pivot = new Vector2(0, 0.5f);
            // Width starts at 0; a height of 0 with stretched vertical anchors gives the fill the
            // full bar height.
            fillRt.sizeDelta = new Vector2(0, 0);
            fillGo.AddComponent<Image>().color = new Color(0.95f, 0.75f, 0.25f, 1f);
            _barFill = fillRt;

            // 重试按钮（默认隐藏）
            var retryGo = new GameObject("Retry", typeof(RectTransform));
            retryGo.transform.SetParent(box.transform, false);
            var retryRt = (RectTransform)retryGo.transform;
            retryRt.anchorMin = new Vector2(0.5f, 1); retryRt.anchorMax = new Vector2(0.5f, 1); retryRt.pivot = new Vector2(0.5f, 0.5f);
            retryRt.anchoredPosition = new Vector2(0, -210);
            retryRt.sizeDelta = new Vector2(200, 44);
            var retryImg = retryGo.AddComponent<Image>();
            retryImg.color = new Color(0.25f, 0.45f, 0.8f, 1f);
            BuildTmpText(retryGo.transform, "Text", "重 试", 20, Color.white,
                anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f), pivot: new Vector2(0.5f, 0.5f),
                pos: Vector2.zero, sizeDelta: new Vector2(200, 44), align: TextAlignmentOptions.Center);
            _retry = retryGo.AddComponent<Button>();
            _retry.targetGraphic = retryImg;
            _retry.onClick.AddListener(Retry);
            // Hidden until a resource failure calls ShowRetry(true).
            retryGo.SetActive(false);
        }

        private static TMP_FontAsset _fontAsset;
        /// <summary>
        /// The font is loaded once and cached in a static. If the asset is missing, the load
        /// repeats on each call and texts keep TMP's default font.
        /// </summary>
        private static TMP_FontAsset FontAssetRef
        {
            get
            {
                if (_fontAsset == null)
                    _fontAsset = Resources.Load<TMP_FontAsset>("Fonts/FMM1_凤凰点阵体 SDF");
                return _fontAsset;
            }
        }

        private static TextMeshProUGUI BuildTmpText(Transform parent, string name, string content, int size, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 sizeDelta, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = sizeDelta;
            var text = go.AddComponent<TextMeshProUGUI>();
            if (FontAssetRef != null) text.font = FontAssetRef;
            text.fontSize = size;
            text.color = color;
            text.text = content;
            text.alignment = align;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Overflow;
            return text;
        }

        /// <summary>
        /// Stays -1 until a checking phase starts; Update reads it for animation timing.
        /// </summary>
        private float _lastAnimAt = -1;
        private void Show(string line1, string line2)
        {
            SetBarVisible(true);
            _lastAnimAt = Time.unscaledTime;
            SetState(line1, line2);
        }

        /// <summary>
        /// Unscaled time at which Update hides the panel; -1 means no close is pending.
        /// </summary>
        private float _autoCloseAt = -1;
    }
}
