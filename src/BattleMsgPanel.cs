/*
 * Writes battle text into one panel, either replacing it or appending lines, and calls back after
 * a pause or after the A button; that callback is how the battle sequence advances. openSeq counts
 * every Show call. OpenAuto remembers the count when it opens and closes the panel only if no
 * later message arrived. Open passes -1 and so never closes the panel.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 战斗消息框：一行行显示战斗文字。isFirstOpen 清掉旧文字另起，否则接在后面。
/// 显示后停一小会（或等玩家按 A 确认）再回调，战斗流程靠回调往下走。
/// </summary>
public class BattleMsgPanel : MonoBehaviour
{
    private static BattleMsgPanel instance;

    /// <summary>每条消息停留的时间（秒）</summary>
    public float msgWaitSec = 0.4f;
    public GameObject root;
    public TextMeshProUGUI msgText;

    private int openSeq;

    public static BattleMsgPanel GetInstance()
    {
        return instance;
    }

    private void Awake()
    {
        instance = this;
        if (msgText == null)
        {
            GameObject t = new GameObject("MsgText");
            t.transform.SetParent(transform, false);
            msgText = t.AddComponent<TextMeshProUGUI>();
        }
        if (root == null)
        {
            root = msgText.gameObject;
        }
        root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>
    /// 显示一条消息。needConfirm 时等玩家按确认键才回调，否则停 msgWaitSec 秒后回调。
    /// 面板不自动关，由 Close 或下一条 isFirstOpen 的消息替换。
    /// </summary>
    public void Open(string text, bool isFirstOpen, UnityAction onFinish, bool needConfirm = false)
    {
        Show(text, isFirstOpen);
        // With needConfirm the wait after A is 0, so the callback fires on the press; otherwise it
        // waits msgWaitSec.
        StartCoroutine(WaitAndCall(needConfirm, needConfirm ? 0f : msgWaitSec, onFinish, -1));
    }

    /// <summary>显示一条提示，autoCloseSec 秒后自己关掉（期间没有新消息时）再回调。</summary>
    public void OpenAuto(string text, bool isFirstOpen, UnityAction onFinish, float autoCloseSec, bool needConfirm)
    {
        Show(text, isFirstOpen);
        // With needConfirm, the autoCloseSec timer starts only after A is pressed.
        StartCoroutine(WaitAndCall(needConfirm, autoCloseSec, onFinish, openSeq));
    }

    public void Close()
    {
        if (root != null)
        {
            root.SetActive(false);
        }
        if (msgText != null)
        {
            msgText.text = "";
        }
    }

    private void Show(string text, bool isFirstOpen)
    {
        openSeq++;
        root.SetActive(true);
        // An empty panel, such as one after Close, always starts fresh even without isFirstOpen.
        if (isFirstOpen || string.IsNullOrEmpty(msgText.text))
        {
            msgText.text = text;
        }
        else
        {
            msgText.text += "\n" + text;
        }
    }

    private IEnumerator WaitAndCall(bool needConfirm, float sec, UnityAction onFinish, int closeIfSeq)
    {
        // 等玩家按摇杆 A 确认
        while (needConfirm && !InputManager.GetInstance().myJoystickController.aBtn.IsClick())
        {
            // Polls once per frame; the InputManager instance and its joystick must exist while a
            // confirm is pending.
            yield return null;
        }
        if (sec > 0f)
        {
            yield return new WaitForSeconds(sec);
        }
        // 自动关的提示：期间来过新消息就不关，免得把新消息一起关掉
        if (closeIfSeq >= 0 && closeIfSeq == openSeq)
        {
            Close();
        }
        if (onFinish != null)
        {
            onFinish.Invoke();
        }
    }
}
