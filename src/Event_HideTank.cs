/*
 * Lets the player claim, once, a tank hidden at this spot. A new TankStat for chassisId is placed
 * at this object's position in the active scene. Offline, Reveal writes it to the save at once.
 * Online, each fitted part whose item type needs an instance id is first requested from
 * EquipmentGrantClient, and the callback puts the returned instances into the same slots before
 * calling Reveal. The busy flag and gm.isPause stop re-entry while the request is pending, and any
 * mismatch goes to Retry, which leaves the event unclaimed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

// 藏在地图上的战车：调查后取得；在线态经 EquipmentGrantClient 申领车载装备，离线态本地直给
public class Event_HideTank : MonoBehaviour, I_Event
{
    public string chestName = "检查了脚下";
    public string chassisId = "no5";

    /// <summary>
    /// Set only while a grant request is pending, and cleared first in its callback so that a later
    /// interaction can try again.
    /// </summary>
    private bool busy;

    // 未领且车库中尚无此 dipanId
    public bool IsUnclaimed(SavePlayer save)
    {
        // A null save counts as claimed. So does a non-zero event stat, or a tank with this
        // chassis id already in the garage.
        return save != null
            && save.GetEventStat(GameManager.GetInstance().GetEventId(gameObject)) == 0
            && !save.tanks.Any(t => t != null && t.dipanId == chassisId);
    }

    // 离线态本地直给；在线态先向服务端申领装备实例
    public void ExcuteEvent(UnityAction onFinish)
    {
        var gm = GameManager.GetInstance();
        var save = SaveManager.GetSavePlayer();
        // Returns without a message on re-entry, on an already claimed tank, or on a chassis id
        // missing from the tank config table.
        if (busy || !IsUnclaimed(save) || !DataUtil.tankConfigDic.ContainsKey(chassisId))
            return;
        var tank = new TankStat(chassisId, false);
        tank.locId = gm.activeGameSceneId;
        tank.locX = transform.position.x;
        tank.locY = transform.position.y;
        tank.directionRecord = "Down";
        // Only this chassis with that engine id gets the fixed affix, and sp is then set to the
        // max computed with it.
        if (chassisId == "no5" && tank.engine[0] != null && tank.engine[0].id == "te_0042")
        {
            tank.engine[0].affixId = "affix_zhuangjia";
            tank.engine[0].affixStar = 1;
            tank.sp = tank.GetSpMax();
        }
        if (!SaveManager.OnlineMode)
        {
            Reveal(gm, save, tank);
            return;
        }
        if (!EquipmentGrantClient.Available)
        {
            Retry(gm);
            return;
        }
        // 需要 instanceId 的件向服务端申领；带词条的件按 design 模式申领
        var slots = new List<(ItemInstance[] arr, int idx)>();
        var asks = new List<EquipmentGrantClient.Ask>();
        foreach (var arr in new[] { tank.holes, tank.computer, tank.engine })
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == null || !ItemInstance.NeedsInstanceId(arr[i].itemType)) continue;
                var part = arr[i];
                slots.Add((arr, i));
                var ask = new EquipmentGrantClient.Ask(part.id, 1);
                // A part with affixStar above zero asks in design mode with its affix; a null
                // affixId is sent as an empty string.
                ask.mode = part.affixStar > 0 ? "design" : ""; ask.affixId = part.affixId ?? ""; ask.affixStar = part.affixStar;
                asks.Add(ask);
            }
        busy = true;
        gm.isPause = true; // 取得期间禁止行动，避免二次交互重入
        EquipmentGrantClient.Grant("tank", asks, granted =>
        {
            // Unity's overloaded == reports a destroyed component as null, and the callback may
            // arrive after this object is gone.
            if (this == null)
                return;
            busy = false;
            // 取得期间对象失效、存档或场景已切换 → 放弃
            if (!isActiveAndEnabled || SaveManager.GetSavePlayer() != save || GameManager.GetInstance() != gm || gm.activeGameSceneId != tank.locId)
                return;
            var items = granted == null ? new List<ItemInstance>() : new List<ItemInstance>(granted);
            // The whole grant is rejected unless it returns exactly one non-empty, distinct
            // instance id per slot; for example, 3 asks answered with 2 items go to Retry.
            if (items.Count != slots.Count || items.Any(i => i == null || string.IsNullOrEmpty(i.instanceId))
                || items.Select(i => i.instanceId).Distinct().Count() != items.Count)
            {
                Retry(gm);
                return;
            }
            foreach (var slot in slots)
            {
                // Each slot takes the first remaining instance with the same id, a count of 1 and
                // the same affix. Removing it afterwards keeps two identical parts from sharing
                // one instance.
                var inst = items.FirstOrDefault(i =>
                    MatchesInitialEquipment(slot.arr[slot.idx], i));
                if (inst == null)
                {
                    Retry(gm);
                    return;
                }
                slot.arr[slot.idx] = inst;
                items.Remove(inst);
            }
            // If the tank was claimed while waiting, only the pause is lifted and nothing is
            // written.
            if (!IsUnclaimed(save))
            {
                gm.isPause = false;
                return;
            }
            tank.sp = tank.GetSpMax();
            Reveal(gm, save, tank);
        });
    }

    static bool MatchesInitialEquipment(ItemInstance expected, ItemInstance granted)
    {
        // A null affix id compares equal to an empty one.
        return expected != null && granted != null
            && granted.id == expected.id && granted.num == 1 && (granted.affixId ?? "") == (expected.affixId ?? "")
            && granted.affixStar == expected.affixStar;
    }

    // 取得失败：不落库/不置事件已领，留待重试
    void Retry(GameManager gm)
    {
        gm.isPause = true;
        AsidePanel.GetInstance().Open("网络异常，未能取得战车，请稍后再试。", () => { }, () => { AsidePanel.GetInstance().Close(); gm.isPause = false; });
    }

    void Reveal(GameManager gm, SavePlayer save, TankStat tank)
    {
        // The tank and event stat 1 are both set before Save. Closing the panel hands the tank to
        // HandleNewTank.
        save.tanks.Add(tank);
        save.UpdateEventStat(gm.GetEventId(gameObject), 1);
        gm.OnDownFromTank(transform.position, tank.id, tank.dipanId, tank.directionRecord);
        SaveManager.Save();
        gm.isPause = true;
        AsidePanel.GetInstance().Open($"：{chestName}\n：找到了{StringUtil.GetNameById(chassisId)}！", () => { }, () =>
        {
            AsidePanel.GetInstance().Close();
            gm.HandleNewTank(tank.id);
        });
    }
}
