/*
 * Shows a list of ChoiceItem lines in one Text, marks the cursor line with an arrow, and moves the
 * cursor or runs the chosen action from joystick clicks. GetInstance builds the panel on first
 * use; Awake registers it, finds or creates the Text and hides the object, so nothing shows until
 * Open. Update runs only while the object is active, so Close stops all input handling, while the
 * item list stays until the next Open.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 选择面板：上下移动光标，按 A 执行选中项
/// </summary>
public class ChoicePanel : MonoBehaviour
{
    static ChoicePanel instance;
    Text listText;
    List<ChoiceItem> choiceItems = new List<ChoiceItem>();
    int cursorIndex;

    /// <summary>
    /// Adding the component to a new active object runs Awake at once, which stores instance and
    /// hides the panel.
    /// </summary>
    public static ChoicePanel GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("ChoicePanel").AddComponent<ChoicePanel>();
        }
        return instance;
    }

    void Awake()
    {
        instance = this;
        listText = GetComponentInChildren<Text>(true);
        if (listText == null)
        {
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(transform, false);
            listText = textObj.AddComponent<Text>();
        }
        gameObject.SetActive(false);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Open(List<ChoiceItem> list, int index)
    {
        // The caller's list is kept by reference, not copied; index must lie within it because
        // pressing A reads choiceItems[cursorIndex].
        choiceItems = list;
        cursorIndex = index;
        Render();
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    void Render()
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < choiceItems.Count; i++)
        {
            if (i > 0) sb.Append("\n");
            // Unselected lines start with a full-width space so their text lines up with the arrow
            // line.
            sb.Append(i == cursorIndex ? "▶" : "　");
            sb.Append(choiceItems[i].text);
        }
        listText.text = sb.ToString();
    }

    void Update()
    {
        if (choiceItems.Count == 0)
        {
            return;
        }
        MyJoystickController joystick = InputManager.GetInstance().myJoystickController;
        if (joystick.arrowUpBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();
            // Adding Count before subtracting keeps the value non-negative: with 3 items, up from
            // 0 gives (0+3-1)%3 = 2.
            cursorIndex = (cursorIndex + choiceItems.Count - 1) % choiceItems.Count;
            Render();
            // Only one input is handled per frame; clicks not read yet stay recorded and can still
            // count on the next frame.
            return;
        }
        if (joystick.arrowDownBtn.IsClick())
        {
            AudioSEManager.GetInstance().OnCursorMove();
            cursorIndex = (cursorIndex + 1) % choiceItems.Count;
            Render();
            return;
        }
        //按A确定
        if (joystick.aBtn.IsClick())
        {
            choiceItems[cursorIndex].action.Invoke();
        }
    }
}
