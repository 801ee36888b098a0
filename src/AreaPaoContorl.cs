/*
 * Shows the area only while the save's stat for eventId is 0; any other value hides it at Start or
 * on RefreshByEvent.
 */
using UnityEngine;

/// <summary>
/// 首领控制的区域（炮台等）：首领事件已完成后整片区域撤去
/// </summary>
public class AreaPaoContorl : MonoBehaviour
{
    // 控制本区域的首领事件 id
    public string eventId;

    void Start()
    {
        RefreshByEvent();
    }

    public void RefreshByEvent()
    {
        gameObject.SetActive(SaveManager.GetSavePlayer().GetEventStat(eventId) == 0);
    }
}
