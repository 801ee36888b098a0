/*
 * Grants one item from a wreck through ItemUtil.GrantAffixEquipment, using getItemId, affixId and
 * the level and legend values, then tells the player where it went. Human items go into the
 * player's inventory. Any other item goes into the cargo of the tank that GetFirstTankCanTakeItem
 * returns. On success, closing the panel destroys this object and lifts the pause. On failure, the
 * pause is lifted and a network tip is shown, and the object stays in place.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 地图物品事件：从残骸中取得物品，人类道具放入包裹，其余放入首辆可装载战车的货仓
/// </summary>
public class Event_MapItemAfterBattle : MonoBehaviour, I_Event
{
    // 物品表 id
    public string getItemId;

    // 指定附加词条
    public string affixId;

    // 赋词条时的等级/传奇度
    public int enemyLevel;
    public int enemyLegend;

    private UnityAction onFinish;

    public void ExcuteEvent(UnityAction onFinish)
    {
        GameManager.GetInstance().isPause = true;
        this.onFinish = onFinish;
        var itemData = DataUtil.itemDataDic[getItemId];
        // showPanel captures content, and the success callback fills it in before calling
        // showPanel.
        string content = null;
        if (ItemUtil.IsHumanItem(itemData.itemType))
        {
            System.Action showPanel = () =>
            {
                AsidePanel.GetInstance().Open(content,
                    () => { },
                    () =>
                    {
                        AsidePanel.GetInstance().Close();
                        gameObject.SetActive(false);
                        Destroy(gameObject);
                        GameManager.GetInstance().isPause = false;
                    });
            };

            ItemUtil.GrantAffixEquipment("wreck", getItemId, affixId, enemyLevel, enemyLegend,
                list =>
                {
                    // Only the first granted instance is used.
                    var inst = list[0];
                    ItemUtil.AddItemInstanceToPlayer(inst);
                    content = $"从残骸中发现了{inst.GetShowName()}！";
                    showPanel();
                },
                () => { GameManager.GetInstance().isPause = false; HunterNet.HotfixBridge.Tip("网络异常，未能取得物品，请稍后再试"); });
        }
        else {
            
            // The tank is chosen when the event fires, before the grant request is sent, not when
            // the grant returns.
            var tankstat = SaveManager.GetSavePlayer().GetFirstTankCanTakeItem();

            System.Action showPanel = () =>
            {
                AsidePanel.GetInstance().Open(content,
                    () => { },
                    () =>
                    {
                        AsidePanel.GetInstance().Close();
                        gameObject.SetActive(false);
                        Destroy(gameObject);
                        GameManager.GetInstance().isPause = false;
                    });
            };

            ItemUtil.GrantAffixEquipment("wreck", getItemId, affixId, enemyLevel, enemyLegend,
                list =>
                {
                    var inst = list[0];
                    if (tankstat != null)
                    {
                        tankstat.items.Add(inst);
                        // The item is recorded through OnTujianItem only on this cargo path.
                        SaveManager.GetSavePlayer().OnTujianItem(inst);
                        GameManager.GetInstance().UpdateTankMoveLimit();
                        content = $"从残骸中发现了{inst.GetShowName()}！\n放到了{StringUtil.GetTankName(tankstat.id)}的货仓！";
                        AudioSEManager.GetInstance().OnUpdownTank();
                        showPanel();
                    }
                    else
                    {
                        // On close only the pause is lifted. The object stays active, and the
                        // instance is added to no tank or inventory.
                        content = $"从残骸中发现了{inst.GetShowName()}！\n但无战车货仓放置，只好放在了地上！";
                        AsidePanel.GetInstance().Open(content, () => { }, () => { AsidePanel.GetInstance().Close(); GameManager.GetInstance().isPause = false; });
                    }
                },
                () => { GameManager.GetInstance().isPause = false; HunterNet.HotfixBridge.Tip("网络异常，未能取得物品，请稍后再试"); });
        }

    }
}
