/*
 * Builds the six joystick buttons, creating bare ones under this object for any not assigned in
 * the inspector, and registers each through ButtonExtension.Listen before any polling.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 屏幕虚拟摇杆：方向键和 A/B 键
/// </summary>
public class MyJoystickController : MonoBehaviour
{
    public Button aBtn;
    public Button bBtn;
    public Button arrowUpBtn;
    public Button arrowDownBtn;
    public Button arrowLeftBtn;
    public Button arrowRightBtn;

    void Awake()
    {
        aBtn = Prepare(aBtn, "A");
        bBtn = Prepare(bBtn, "B");
        arrowUpBtn = Prepare(arrowUpBtn, "Up");
        arrowDownBtn = Prepare(arrowDownBtn, "Down");
        arrowLeftBtn = Prepare(arrowLeftBtn, "Left");
        arrowRightBtn = Prepare(arrowRightBtn, "Right");
    }

    Button Prepare(Button btn, string name)
    {
        if (btn == null)
        {
            GameObject buttonObj = new GameObject(name);
            buttonObj.transform.SetParent(transform, false);
            btn = buttonObj.AddComponent<Button>();
        }
        // Listen is called for assigned and newly created buttons alike.
        ButtonExtension.Listen(btn);
        return btn;
    }
}
