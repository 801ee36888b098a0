/*
 * Narration box kept as a lazy singleton. GetInstance builds a bare object when none exists. Awake
 * registers the instance, finds or creates a Text child and hides the panel. Open fills the text,
 * stores the confirm callback and shows the panel. Update polls the A button each frame while the
 * panel is active and a callback is set.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// 旁白框：显示一段文字，按 A 确认
/// </summary>
public class AsidePanel : MonoBehaviour
{
    static AsidePanel instance;
    Text contentText;
    UnityAction onConfirm;
    bool canConfirm;

    public static AsidePanel GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("AsidePanel").AddComponent<AsidePanel>();
        }
        return instance;
    }

    void Awake()
    {
        instance = this;
        // The search includes inactive children, so a hidden Text in a prefab is still found.
        contentText = GetComponentInChildren<Text>(true);
        if (contentText == null)
        {
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(transform, false);
            contentText = textObj.AddComponent<Text>();
        }
        // The panel starts hidden, and Update does not run until Open activates it.
        gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// canConfirm 为 false 时只显示文字，由别的界面（如选择面板）接收输入
    /// </summary>
    public void Open(string content, UnityAction onOpen, UnityAction onConfirm, bool canConfirm = true)
    {
        contentText.text = content;
        this.onConfirm = onConfirm;
        this.canConfirm = canConfirm;
        gameObject.SetActive(true);
        if (onOpen != null)
        {
            onOpen.Invoke();
        }
    }

    public void Close()
    {
        onConfirm = null;
        gameObject.SetActive(false);
    }

    void Update()
    {
        if (!canConfirm || onConfirm == null)
        {
            return;
        }
        //按A确定
        if (InputManager.GetInstance().myJoystickController.aBtn.IsClick())
        {
            // The callback stays set after it runs, so every further A click calls it again until
            // Close clears it.
            onConfirm.Invoke();
        }
    }
}
