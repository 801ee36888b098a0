/*
 * A door that blocks the way until the player opens it with an item. Start hides it when its event
 * stat is 1. ExcuteEvent pauses the game, shows the blocking message and offers two choices: using
 * the item, shown only when the save holds an item whose id equals needItemId, and leaving. Using
 * the item records stat 1, so the door stays hidden on later loads.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;

public class Event_ICDoor : MonoBehaviour, I_Event
{
    public string needItemId;
    public string doorName;//前方xx挡住了路。
    private int eventStat;
    private string eventId;
    private UnityAction onFinish;

    private void Start()
    {
        eventId = GameManager.GetInstance().GetEventId(gameObject);
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        if (eventStat == 1)
        {
            gameObject.SetActive(false);
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        string content = "前方" + doorName + "挡住了路。";
        List<ChoiceItem> list = new List<ChoiceItem>();
        List<ItemInstance> items = new List<ItemInstance>();
        // An empty needItemId leaves items empty, so only the leave choice is shown.
        if (!string.IsNullOrEmpty(needItemId))
        {
            items = SaveManager.GetSavePlayer().items.Where(a => a.id.Equals(needItemId)).ToList();
        }
        if (items.Count > 0)
        {
            list.Add(new ChoiceItem("使用" + StringUtil.GetNameById(items[0].id), () =>
            {
                ChoicePanel.GetInstance().Close();
                // The stat is written before the message opens. The door is hidden and the pause
                // lifted only when that message closes.
                string message = "使用" + StringUtil.GetNameById(items[0].id) + "\n" + doorName + "被打开了！";
                eventStat = 1;
                SaveManager.GetSavePlayer().UpdateEventStat(eventId, eventStat);
                AsidePanel.GetInstance().Open(message, () => { }, () =>
                {
                    AsidePanel.GetInstance().Close();
                    gameObject.SetActive(false);
                    GameManager.GetInstance().isPause = false;
                });
            }));
        }
        list.Add(new ChoiceItem("离开", () =>
        {
            AsidePanel.GetInstance().Close();
            ChoicePanel.GetInstance().Close();
            GameManager.GetInstance().isPause = false;
        }));
        // Both panels stay open together, and each choice closes the choice panel itself.
        ChoicePanel.GetInstance().Open(list, 0);
        AsidePanel.GetInstance().Open(content, () => { }, () => { }, false);
    }

}
