/*
 * Serializable save record for one player: party, tanks, items, event flags, names, skins,
 * position and run counters. The event methods treat eventDic as a counter map in which a missing
 * id reads as 0. Tank lookups scan the tanks list in order and skip null entries.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 玩家存档（本地 BinaryFormatter 存盘，云档走 JSON）
/// </summary>
[Serializable]
public class SavePlayer
{
    public int saveVersion;
    public List<ActorStat> actors = new List<ActorStat>();//队伍成员，第一个是主角
    public List<TankStat> tanks = new List<TankStat>();
    public List<ItemInstance> items = new List<ItemInstance>();//包裹
    public List<ItemInstance> warehouseList = new List<ItemInstance>();//仓库
    public List<string> tasks = new List<string>();//进行中的任务
    /// <summary>
    /// Keys are event ids; a wanted target uses its own id as its event id (see OnKillWanted).
    /// </summary>
    public Dictionary<string, int> eventDic = new Dictionary<string, int>();//地图事件状态
    public Dictionary<string, string> nameDic = new Dictionary<string, string>();//角色/战车改名
    public Dictionary<string, string> actorSkinDic = new Dictionary<string, string>();//角色当前皮肤
    public Dictionary<string, int> renownDic = new Dictionary<string, int>();//名声
    public List<string> tujianList = new List<string>();//图鉴里已登记的物品
    public int gold;
    public int legend;//传说值
    public string locId;//所在地图
    public float locX;
    public float locY;
    public int gameZhoumu = 1;//周目
    public int gameDifficulty;
    public int killedEnmeyNum;
    public int meetLegendEnmeyNum;
    public float legendAttention;//遇到传奇敌人的概率
    public string qianyinTankId;//牵引中的战车

    internal int GetEventStat(string eventId)
    {
        int stat;
        // A null id and an unknown id both read as 0, so "never set" and "set to 0" look the same.
        if (eventId != null && eventDic.TryGetValue(eventId, out stat))
        {
            return stat;
        }
        return 0;
    }

    internal void UpdateEventStat(string eventId, int stat)
    {
        eventDic[eventId] = stat;
    }

    internal void PlusEventStat(string eventId, int num)
    {
        // A missing id starts from 0: adding 3 to an unset event stores 3.
        eventDic[eventId] = GetEventStat(eventId) + num;
    }

    internal TankStat GetTankStatById(string tankId)
    {
        // If two tanks share an id, the first match wins.
        foreach (var tank in tanks)
        {
            if (tank != null && tank.id == tankId)
            {
                return tank;
            }
        }
        return null;
    }

    /// <summary>第一辆货仓还有空位的自有战车（租来的不算）；没有为 null</summary>
    internal TankStat GetFirstTankCanTakeItem()
    {
        foreach (var tank in tanks)
        {
            if (tank == null || tank.isRent) continue;
            TankConfig config = tank.GetTankConfig();
            // A tank whose chassis config is missing is skipped; with itemMax 4, a tank holding 4
            // items counts as full.
            if (config != null && tank.items.Count < config.itemMax)
            {
                return tank;
            }
        }
        return null;
    }

    /// <summary>打倒赏金首：赏金首 id 就是它的事件 id，记为 1</summary>
    internal void OnKillWanted(string wantedId)
    {
        UpdateEventStat(wantedId, 1);
    }

    /// <summary>图鉴登记（同一物品只记一次）</summary>
    internal void OnTujianItem(ItemInstance item)
    {
        if (item == null || string.IsNullOrEmpty(item.id)) return;
        if (tujianList == null) tujianList = new List<string>();
        if (!tujianList.Contains(item.id))
        {
            tujianList.Add(item.id);
        }
    }

    /// <summary>每赢一场增加的传奇关注度：难度越高越容易遇到</summary>
    internal float GetLegendAttentionBase()
    {
        // Difficulty 0 gives 0.02 per win and difficulty 2 gives 0.06.
        return 0.02f * (1 + gameDifficulty);
    }
}
