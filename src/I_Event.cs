using UnityEngine.Events;

/// <summary>
/// 地图事件：玩家调查或踩上时由 PlayerContorlNew 调用
/// </summary>
public interface I_Event
{
    void ExcuteEvent(UnityAction onFinish);
}
