/*
 * A gathering spot that either gives one zhaozehuami item or starts a boss fight. While event stat
 * Wanted_0003 is 0, the chance of a fight is 0.25 times the maijihuami counter: 0 never fights, 2
 * gives 50% and 3 gives 75%. Once Wanted_0003 is non-zero, only the item is given. Both outcomes
 * record this spot's stat as 1 and add 1 to maijihuami, but the fight does so only on a win.
 */
using UnityEngine;
using UnityEngine.Events;

//采集地点，有几率遭遇霸王花
public class Event_MapNote豌霸花 : MonoBehaviour, I_Event
{
    private UnityAction onFinish;
    public Sprite[] spriteArr;
    private int spriteIndex;
    private int eventStat;
    private string eventId;
    private float timer;

    void Start()
    {
        eventId = GameManager.GetInstance().GetEventId(gameObject);
        eventStat = SaveManager.GetSavePlayer().GetEventStat(eventId);
        gameObject.SetActive(eventStat == 0);
    }

    private void FixedUpdate()
    {
        timer += Time.deltaTime;
        if (timer > 0.3f)
        {
            timer = 0;
            spriteIndex++;
            spriteIndex %= spriteArr.Length;
            GetComponent<SpriteRenderer>().sprite = spriteArr[spriteIndex];
        }
    }

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        PlayerContorlNew player = GameManager.GetInstance().player.GetComponent<PlayerContorlNew>();
        if (SaveManager.GetSavePlayer().GetEventStat("Wanted_0003") == 0)
        {
            int maijihuamiCount = SaveManager.GetSavePlayer().GetEventStat("maijihuami");
            // Random.Range with float bounds includes both ends.
            if (UnityEngine.Random.Range(0f, 1f) < 0.25f * maijihuamiCount)
            {
                string content = "突然！伴随着剧烈震动，\n霸王花破土而出！！\n到处都是藤蔓，难以逃出！";
                // The spot is hidden before the panel opens. Its stat is recorded only on a win,
                // so after a loss Start shows it again on a later load.
                gameObject.SetActive(false);
                AsidePanel.GetInstance().Open(content, () => { }, () =>
                {
                    AsidePanel.GetInstance().Close();
                    BattleParam.isBoss = true;
                    BattleParam.banEscape = true;
                    // A win records the spot as 1 and adds 1 to maijihuami, so the next fight
                    // chance rises by 0.25.
                    BattleParam.onWinBattleAction = () =>
                    {
                        player.InitStepForEnemy();
                        SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
                        SaveManager.GetSavePlayer().PlusEventStat("maijihuami", 1);
                    };
                    GameObject enemyGroup = PrefabUtil.GetEnemyGroupObj("EG_20002");
                    GameManager.GetInstance().OnBattleForEnemyGroup(enemyGroup);
                }, true);
            }
            else
            {
                HandleCommon();
            }
        }
        else
        {
            HandleCommon();
        }
    }

    /// <summary>
    /// The spot is hidden at once and the item is added before the message shows. The spot's stat
    /// and the counter are saved only when the message closes.
    /// </summary>
    private void HandleCommon() {
        gameObject.SetActive(false);
        string itemId = "zhaozehuami";
        string nameStr = StringUtil.GetNameById("zhaozehuami");
        string content = "：看了看脚下";
        content += "\n：找到了" + nameStr + "！";
        ItemUtil.AddItemInstanceToPlayer(new ItemInstance(DataUtil.itemDataDic[itemId].id, 1));
        content += "\n放进了包裹！";
        AsidePanel.GetInstance().Open(content, () => { }, () =>
        {
            AsidePanel.GetInstance().Close();
            GameManager.GetInstance().isPause = false;
            SaveManager.GetSavePlayer().UpdateEventStat(eventId, 1);
            SaveManager.GetSavePlayer().PlusEventStat("maijihuami", 1);
        });
    }
}
