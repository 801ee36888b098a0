/*
 * Pairs a menu line's text with the action ChoicePanel invokes when A is pressed on it.
 */
using UnityEngine.Events;

/// <summary>
/// 选择面板的一项：显示文字和选中后的动作
/// </summary>
public class ChoiceItem
{
    public string text;
    public UnityAction action;

    public ChoiceItem(string text, UnityAction action)
    {
        this.text = text;
        this.action = action;
    }
}
