/*
 * Hands liftId and the whole lift table to LiftPanel; onFinish is not called here.
 */
using UnityEngine;
using UnityEngine.Events;

//电梯：调查后打开电梯面板，光标停在本电梯
public class Event_Lift : MonoBehaviour, I_Event
{
    public string liftId;//Data/Lifts 里本电梯的 id

    public void ExcuteEvent(UnityAction onFinish)
    {
        LiftPanel.GetInstance().Open(liftId, DataUtil.liftDataList);
    }
}
