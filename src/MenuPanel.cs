/*
 * Single shared record of which UI currently owns input; map movement checks it and waits while
 * any UI is set.
 */
using UnityEngine;

/// <summary>
/// 菜单：记录当前独占输入的界面
/// </summary>
public class MenuPanel : MonoBehaviour
{
    static MenuPanel instance;

    // 当前接收输入的界面，为空时地图上的玩家可行动
    public GameObject activeUI;

    public static MenuPanel GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("MenuPanel").AddComponent<MenuPanel>();
        }
        return instance;
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsUIEnable(GameObject ui)
    {
        // Reference equality: a panel counts as enabled only while it is the one stored in
        // activeUI.
        return activeUI == ui;
    }
}
