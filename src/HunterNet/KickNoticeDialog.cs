/*
 * Builds a full-screen modal notice for a forced logout entirely in code: an overlay canvas
 * holding a dimming mask and a centered box with three TextMeshPro labels and a single confirm
 * button. _root holds the one live instance; Show calls Close first, so repeated calls replace the
 * dialog rather than stacking it, and the button closes the dialog before invoking the caller's
 * callback. The font asset is loaded on first use and cached for every label.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HunterNet
{
    /// <summary>
    /// 被顶号提示框（强提示 + 玩家必须同意）。
    ///
    /// 这个组件就是在被顶下线时弹出的**模态确认框**：
    /// 盖全屏、阻断点击、只有玩家点“确认”才会回调 onConfirm 让上层回登录界面，
    /// 本组件不发起任何重连。
    ///
    /// 设计：纯代码建 UI（最小 Canvas + Mask + Box），
    /// 字体从 Resources 加载（FMM1_凤凰点阵体 SDF）。
    /// 调用方负责挂载与收尾。
    /// </summary>
    public static class KickNoticeDialog
    {
        /// <summary>
        /// Canvas object of the dialog now shown, or null; destroying it removes the mask, box and
        /// button with it, since they are its children.
        /// </summary>
        private static GameObject _root;
        private static TMP_FontAsset _fontAsset;

        /// <summary>
        /// Loads on first access and caches the result; if the asset is missing it stays null, each
        /// access tries again, and labels keep TextMeshPro's default font.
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

        /// <summary>
        /// 弹出“被顶下线”提示框。
        /// message：提示正文；为空时用默认文案。
        /// onConfirm：玩家点击“确认”后触发 ⇒ 上层应回到登录/重启流程。
        /// </summary>
        public static void Show(string message, Action onConfirm)
        {
            // 幂等：已经在弹就不重复建（防止连续触发叠多层）
            Close();

            // 确保场景里有 EventSystem，否则按钮点不动
            EnsureEventSystem();

            // Canvas 根
            var rootGo = new GameObject("KickNoticeCanvas");
            _root = rootGo;
            var canvas = rootGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with the highest sorting order (a 16-bit value), so the notice draws
            // above other UI, including dialogs raised at the same moment.
            canvas.sortingOrder = 32767; // 压在所有游戏 UI / 同时刻触发的其它弹窗之上
            // Scales against 1920x1080 with width and height weighted equally, so the fixed
            // 760x320 box keeps its proportions on other screens.
            var scaler = rootGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            // Needed both for the button to receive clicks and for the mask to absorb them.
            rootGo.AddComponent<GraphicRaycaster>();

            // 1) 全屏遮罩（挡住底下界面，避免玩家把点击误触到别处）
            var maskGo = new GameObject("Mask", typeof(RectTransform));
            // Passing false keeps the local layout values that are set next, rather than
            // preserving world position.
            maskGo.transform.SetParent(rootGo.transform, false);
            var maskRt = (RectTransform)maskGo.transform;
            // Anchors at both corners with zero offsets stretch the mask over the whole canvas.
            maskRt.anchorMin = Vector2.zero;
            maskRt.anchorMax = Vector2.one;
            maskRt.offsetMin = Vector2.zero;
            maskRt.offsetMax = Vector2.zero;
            var maskImg = maskGo.AddComponent<Image>();
            maskImg.color = new Color(0f, 0f, 0f, 0.75f);
            maskImg.raycastTarget = true;

            // 2) 提示框主体
            var boxGo = new GameObject("Box", typeof(RectTransform));
            boxGo.transform.SetParent(rootGo.transform, false);
            var boxRt = (RectTransform)boxGo.transform;
            // Center anchors with a fixed size keep the box in the middle of the screen regardless
            // of resolution.
            boxRt.anchorMin = boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            // The labels below are pinned to the box's top-left corner, their tops at 44, 120 and
            // 204 units down, each 700 wide inside the 760-wide box.
            boxRt.sizeDelta = new Vector2(760, 320);
            var boxImg = boxGo.AddComponent<Image>();
            boxImg.color = new Color(0.08f, 0.08f, 0.10f, 1f);
            var boxOutline = boxGo.AddComponent<Outline>();
            boxOutline.effectColor = new Color(0.55f, 0.35f, 0.20f, 1f);
            boxOutline.effectDistance = new Vector2(2, -2);

            // 标题
            BuildText(boxGo.transform, "Title", "账号被顶下线", fontSize: 30,
                color: new Color(1f, 0.82f, 0.30f, 1f),
                anchorMin: new Vector2(0, 1), anchorMax: new Vector2(0, 1),
                pivot: new Vector2(0, 1), pos: new Vector2(0, -44), sizeDelta: new Vector2(700, 44));

            // 正文
            BuildText(boxGo.transform, "Message", string.IsNullOrEmpty(message)
                    ? "你的账号已在其他设备登录，本机已退出。"
                    : message,
                fontSize: 20, color: new Color(0.90f, 0.90f, 0.92f, 1f),
                anchorMin: new Vector2(0, 1), anchorMax: new Vector2(0, 1),
                pivot: new Vector2(0, 1), pos: new Vector2(0, -120), sizeDelta: new Vector2(700, 90));

            // 说明
            BuildText(boxGo.transform, "Hint", "点“确认”后回到登录界面", fontSize: 16,
                color: new Color(0.60f, 0.60f, 0.65f, 1f),
                anchorMin: new Vector2(0, 1), anchorMax: new Vector2(0, 1),
                pivot: new Vector2(0, 1), pos: new Vector2(0, -204), sizeDelta: new Vector2(700, 26));

            // 3) “确认”按钮（唯一出口）
            var btnGo = new GameObject("Confirm", typeof(RectTransform));
            btnGo.transform.SetParent(boxGo.transform, false);
            var btnRt = (RectTransform)btnGo.transform;
            // Bottom-center anchor and pivot mean the y of 26 lifts the button 26 units above the
            // box's bottom edge.
            btnRt.anchorMin = btnRt.anchorMax = new Vector2(0.5f, 0f);
            btnRt.pivot = new Vector2(0.5f, 0f);
            btnRt.anchoredPosition = new Vector2(0, 26);
            btnRt.sizeDelta = new Vector2(240, 56);
            var btnImg = btnGo.AddComponent<Image>();
            btnImg.color = new Color(0.25f, 0.45f, 0.80f, 1f);
            var btn = btnGo.AddComponent<Button>();
            btn.targetGraphic = btnImg;

            // Anchors spanning 0 to 1 with zero size make the label fill the whole button.
            BuildText(btnGo.transform, "Text", "确 认", fontSize: 22, color: Color.white,
                anchorMin: new Vector2(0, 0), anchorMax: new Vector2(1, 1),
                pivot: new Vector2(0.5f, 0.5f), pos: Vector2.zero, sizeDelta: Vector2.zero);

            // Close runs before the callback, so the dialog is gone even if the callback throws or
            // opens another screen; a callback exception is logged rather than propagated out of
            // the click handler.
            btn.onClick.AddListener(() =>
            {
                Close();
                // 玩家主动确认 ⇒ 触发上层回到登录
                try { onConfirm?.Invoke(); }
                catch (Exception e) { UnityEngine.Debug.LogWarning($"[Net] 顶号确认回调异常: {e.Message}"); }
            });

            UnityEngine.Debug.Log($"[Net] 已弹出被顶号提示框（等玩家点确认）");
        }

        /// <summary>关闭并销毁提示框（幂等）。</summary>
        public static void Close()
        {
            if (_root != null)
            {
                // Unity destroys the object at the end of the frame; _root is cleared at once so a
                // Show in the same frame builds a fresh dialog.
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        // ===================== 内部 =====================

        private static void EnsureEventSystem()
        {
            // Reuses any existing EventSystem; otherwise creates one with a standalone input
            // module so the button can receive clicks.
            if (UnityEngine.Object.FindObjectOfType<EventSystem>() != null) return;
            var esGo = new GameObject("EventSystem");
            esGo.AddComponent<EventSystem>();
            esGo.AddComponent<StandaloneInputModule>();
        }

        /// <summary>
        /// Creates a centered, word-wrapped label as a child of parent with the given rect.
        /// </summary>
        private static void BuildText(Transform parent, string name, string content,
            int fontSize, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 pos, Vector2 sizeDelta)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = sizeDelta;

            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (FontAssetRef != null) tmp.font = FontAssetRef;
            tmp.fontSize = fontSize;
            tmp.color = color;
            tmp.text = content;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableWordWrapping = true;
            // Labels ignore raycasts, so a click on the button text reaches the Button underneath.
            tmp.raycastTarget = false;
        }
    }
}
