/*
 * Holds the single input component that owns the on-screen joystick, creating both on first use if
 * none is in the scene.
 */
using UnityEngine;

/// <summary>
/// 输入入口：虚拟摇杆
/// </summary>
public class InputManager : MonoBehaviour
{
    static InputManager instance;
    public MyJoystickController myJoystickController;

    public static InputManager GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("InputManager").AddComponent<InputManager>();
        }
        return instance;
    }

    void Awake()
    {
        // AddComponent in GetInstance runs Awake immediately, so instance is already set here
        // before GetInstance returns.
        instance = this;
        if (myJoystickController == null)
        {
            GameObject joystickObj = new GameObject("Joystick");
            joystickObj.transform.SetParent(transform, false);
            myJoystickController = joystickObj.AddComponent<MyJoystickController>();
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
