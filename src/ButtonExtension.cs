/*
 * Turns a button's onClick into a one-shot poll: Listen records the frame of each click and
 * IsClick reports it once and removes it. A click in frame 100 reads true in frame 100 or 101 and
 * false later; buttons never passed to Listen always read false.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 虚拟摇杆按键的单击判定：按下（onClick）后在当帧或下一帧读到一次，读到即消耗
/// </summary>
public static class ButtonExtension
{
    static readonly Dictionary<Button, int> clickFrame = new Dictionary<Button, int>();

    /// <summary>
    /// 让按键的 onClick 记下按下的帧
    /// </summary>
    public static void Listen(Button btn)
    {
        btn.onClick.AddListener(() => { clickFrame[btn] = Time.frameCount; });
    }

    public static bool IsClick(this Button btn)
    {
        int frame;
        if (btn == null || !clickFrame.TryGetValue(btn, out frame))
        {
            return false;
        }
        clickFrame.Remove(btn);
        // 过期的按下（无人读取超过一帧）作废
        return Time.frameCount <= frame + 1;
    }
}
