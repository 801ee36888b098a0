/*
 * Saved state of one tank, plus its per-battle damage tracking. Armor max, hit and miss are
 * recomputed from the chassis config and the installed parts, with broken computers left out.
 * InitOnBattleStart creates one hit-point object for the chassis and one for each installed part,
 * and records the tank in a static list. HitPart then damages a random unbroken one of these
 * objects. RestoreBattleBrokenParts, run at the end of battle, writes the resulting situations
 * back and empties that list for every tank at once.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 存档里的一辆战车：底盘、装甲 sp、孔位武器、电脑、引擎、货仓、特殊炮弹
/// </summary>
[Serializable]
public class TankStat
{
    public string id;//战车 id（角色 ActorStat.tankId 指向它）
    public string dipanId;//底盘 id（TankConfig）
    public int sp;//装甲
    public TankEquipSituation tankSituation;//底盘状态
    public bool isRent;//租来的车
    public string locId;//停在哪张地图
    public float locX;
    public float locY;
    public string directionRecord = "Down";
    /// <summary>
    /// Fixed slot counts: 5 weapon holes, 2 computers and 2 engines, where null means an empty
    /// slot.
    /// </summary>
    public ItemInstance[] holes = new ItemInstance[5];//孔位武器
    public ItemInstance[] computer = new ItemInstance[2];
    public ItemInstance[] engine = new ItemInstance[2];
    public List<ItemInstance> items = new List<ItemInstance>();//货仓
    public List<ItemInstance> ammos = new List<ItemInstance>();//特殊炮弹
    public int armorCD;//装甲技能冷却（战斗内）
    public int zhongsuan;//中酸层数

    /// <summary>本场战斗里各部件/底盘的血量对象（不存档）</summary>
    [NonSerialized]
    internal List<TankEquipHideSp> hideSps;

    /// <summary>本场战斗登记过的战车</summary>
    private static readonly List<TankStat> battleTanks = new List<TankStat>();

    public TankStat()
    {
    }

    /// <summary>按底盘表新建一辆车：装上表里的原装部件，装甲加满。</summary>
    public TankStat(string dipanId, bool isRent)
    {
        // The chassis id doubles as the tank id, so StringUtil.GetDipanIdByTankId can fall back to
        // the tank id.
        this.id = dipanId;
        this.dipanId = dipanId;
        this.isRent = isRent;
        TankConfig config;
        if (DataUtil.tankConfigDic.TryGetValue(dipanId, out config) && config != null)
        {
            Fill(holes, config.initHoles);
            Fill(computer, config.initComputer);
            Fill(engine, config.initEngine);
        }
        // Armor starts full; this runs after the parts are filled, so engine defense is included.
        sp = GetSpMax();
    }

    private static void Fill(ItemInstance[] arr, List<string> ids)
    {
        if (ids == null) return;
        for (int i = 0; i < arr.Length && i < ids.Count; i++)
        {
            if (!string.IsNullOrEmpty(ids[i]))
            {
                arr[i] = new ItemInstance(ids[i], 1);
            }
        }
    }

    internal TankConfig GetTankConfig()
    {
        TankConfig config;
        // A null chassis id is swapped for "" because Dictionary lookups throw on a null key.
        DataUtil.tankConfigDic.TryGetValue(dipanId ?? "", out config);
        return config;
    }

    /// <summary>装甲上限：底盘基础装甲 + 各引擎的防御（含装甲词条）</summary>
    internal int GetSpMax()
    {
        TankConfig config = GetTankConfig();
        int sum = config != null ? config.spMax : 0;
        foreach (var e in engine)
        {
            if (e != null)
            {
                // A chassis spMax of 100 plus two engines whose GetEngineDef returns 20 each gives
                // 140.
                sum += e.GetEngineDef();
            }
        }
        return sum;
    }

    /// <summary>底盘防御</summary>
    internal int GetDipanDef()
    {
        TankConfig config = GetTankConfig();
        return config != null ? config.def : 0;
    }

    /// <summary>命中：底盘 + 未破坏的电脑</summary>
    internal int GetHit()
    {
        TankConfig config = GetTankConfig();
        int sum = config != null ? config.hit : 0;
        foreach (var data in WorkingComputers())
        {
            sum += data.hit;
        }
        return sum;
    }

    /// <summary>回避：底盘 + 未破坏的电脑</summary>
    internal int GetMiss()
    {
        TankConfig config = GetTankConfig();
        int sum = config != null ? config.miss : 0;
        foreach (var data in WorkingComputers())
        {
            sum += data.miss;
        }
        return sum;
    }

    internal float GetComputerHitRate()
    {
        float sum = 0;
        foreach (var data in WorkingComputers())
        {
            sum += data.hitRate;
        }
        return sum;
    }

    internal float GetComputerMissRate()
    {
        float sum = 0;
        foreach (var data in WorkingComputers())
        {
            sum += data.missRate;
        }
        return sum;
    }

    /// <summary>
    /// Damaged computers still count; only Broken ones, and ids without item data, are left out.
    /// </summary>
    private List<ItemData> WorkingComputers()
    {
        var list = new List<ItemData>();
        foreach (var c in computer)
        {
            ItemData data;
            if (c != null && c.tankSituation != TankEquipSituation.Broken && DataUtil.TryGetItemData(c.id, out data))
            {
                list.Add(data);
            }
        }
        return list;
    }

    /// <summary>第一个还能开火的孔位武器（没坏、有弹药）和它的孔号；没有为 (null, -1)</summary>
    internal (ItemInstance, int) GetFirstTankWeaponItemInstance()
    {
        for (int i = 0; i < holes.Length; i++)
        {
            var ii = holes[i];
            // Only an ammo count of exactly 0 rules a weapon out.
            if (ii != null && ii.tankSituation != TankEquipSituation.Broken && ii.ammoNum != 0)
            {
                return (ii, i);
            }
        }
        return (null, -1);
    }

    /// <summary>
    /// 开战：按乘员的战车等级给底盘和每个部件建血量对象，并登记本车，战斗结束时写回状态。
    /// </summary>
    internal void InitOnBattleStart(ActorStat actorStat)
    {
        int tankLevel = actorStat != null ? actorStat.GetTankLevel() : 0;
        // Replaced on every call; the chassis entry comes first, then holes, computers and engines
        // in slot order.
        hideSps = new List<TankEquipHideSp>();
        hideSps.Add(new TankEquipHideSp(this, tankLevel));
        foreach (var arr in new[] { holes, computer, engine })
        {
            foreach (var ii in arr)
            {
                if (ii != null)
                {
                    hideSps.Add(new TankEquipHideSp(this, ii, tankLevel));
                }
            }
        }
        // Listed only once even if started twice, so the end-of-battle pass visits each tank once.
        if (!battleTanks.Contains(this))
        {
            battleTanks.Add(this);
        }
    }

    /// <summary>
    /// 装甲被击穿：伤害随机落在一个还没破坏的部件（或底盘）上，血量到 0 受损、到负的满血破坏，当场生效。
    /// 这一击让它受损或破坏时返回它（战斗里报出来），否则 null。
    /// </summary>
    internal TankEquipHideSp HitPart(int damage)
    {
        List<TankEquipHideSp> list = hideSps != null ? hideSps.FindAll(h => h.GetTankEquipSituation() != TankEquipSituation.Broken) : null;
        if (list == null || list.Count == 0) return null;
        TankEquipHideSp hs = list[UnityEngine.Random.Range(0, list.Count)];
        // preHitTehp lets the damaged check fire only on the hit that crosses 0.
        hs.preHitTehp = hs.tehp;
        // Clamped at tebroken: with tehp 30 and tebroken -50, damage 40 leaves -10 and returns
        // Damaged; a further 50 gives -50 and Broken.
        hs.tehp = Math.Max(hs.tebroken, hs.tehp - damage);
        if (hs.tehp <= hs.tebroken)
        {
            hs.SetTankEquipSituation(TankEquipSituation.Broken);
            return hs;
        }
        // A part already at or below 0 that is hit again without breaking returns null.
        if (hs.tehp <= 0 && hs.preHitTehp > 0)
        {
            hs.SetTankEquipSituation(TankEquipSituation.Damaged);
            return hs;
        }
        return null;
    }

    /// <summary>
    /// 战斗结束：本场登记过的战车，按部件血量写回状态（血量到 0 受损，到负的满血破坏），
    /// 受损/破坏留到战后，血量对象丢弃。
    /// </summary>
    internal static void RestoreBattleBrokenParts()
    {
        foreach (var tank in battleTanks)
        {
            if (tank.hideSps == null) continue;
            foreach (var hs in tank.hideSps)
            {
                if (hs.tehp <= hs.tebroken)
                {
                    hs.SetTankEquipSituation(TankEquipSituation.Broken);
                }
                else if (hs.tehp <= 0 && hs.GetTankEquipSituation() == TankEquipSituation.Normal)
                {
                    hs.SetTankEquipSituation(TankEquipSituation.Damaged);
                }
            }
            // Dropping hideSps ends the tank's battle state; a later HitPart on it returns null
            // until InitOnBattleStart runs again.
            tank.hideSps = null;
        }
        battleTanks.Clear();
    }
}
