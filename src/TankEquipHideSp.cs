/*
 * Tracks battle hit points for one tank part or for the chassis. Hit points come from the part's
 * engine defense or the chassis defense plus tank level, times a tuning scale. Damage state is
 * read from and written to the backing ItemInstance or TankStat, so it outlasts the battle. The
 * constructor used sets isDipan, which decides which object backs the state.
 */
using System;
using UnityEngine;

/// <summary>坦克部件的血量对象
/// 此对象用于“战斗结束继续保留受损、破坏状态”
/// </summary>
[Serializable]
public class TankEquipHideSp
{
    public bool isDipan;//这是底盘，还是部件

    public ItemInstance itemInstance;

    public TankStat tankStat;

    public int tehp;
    /// <summary>
    /// Always the negative of full hp, e.g. hp 40 gives -40.
    /// </summary>
    public int tebroken;
    /// <summary>
    /// Starts at -1; nothing in this class changes it.
    /// </summary>
    public int preHitTehp = -1;

    public TankEquipHideSp(TankStat tankStat, ItemInstance itemInstance, int tankLevel)
    {
        this.tankStat = tankStat;
        this.itemInstance = itemInstance;
        this.isDipan = false;

        //部件的血量为[基础+等级]x部件系数
        int enDef;
        ItemData tankEquipItemData;
        if (DataUtil.TryGetItemData(itemInstance.id, out tankEquipItemData))
        {
            // When the item id has no table data, defense counts as 0 and hp comes from level and
            // scale alone.
            enDef = itemInstance.GetEngineDef();
        }
        else
        {
            //问题：部件实例的数据在数据表中不存在
            enDef = 0;
        }

        // The cast truncates and Mathf.Max keeps hp at least 1, e.g. (3 + 2) × 0.3 = 1.5 becomes
        // 1, and a product below 1 still gives 1.
        int hp = Mathf.Max(1, (int)((enDef + tankLevel) * BattleTuning.TankPartHpScale));

        tebroken = -(hp);
        // Only a Normal part starts at full hp; damaged or broken parts start at 0.
        if (itemInstance.tankSituation == TankEquipSituation.Normal)
        {
            tehp = hp;
        }
        else
        {
            //已经受损或破坏就是0
            tehp = 0;
        }
    }

    public TankEquipHideSp(TankStat tankStat, int tankLevel)
    {
        this.tankStat = tankStat;
        this.isDipan = true;

        //底盘的血量为[基础+等级]x底盘系数
        int baseDef = tankStat.GetDipanDef();
        // Same formula as for parts, but with chassis defense and the chassis scale.
        int hp = Mathf.Max(1, (int)((baseDef + tankLevel) * BattleTuning.TankDipanHpScale));
        tebroken = -(hp);
        if (tankStat.tankSituation == TankEquipSituation.Normal)
        {
            tehp = hp;
        }
        else
        {
            //已经受损或破坏就是0
            tehp = 0;
        }
    }

    internal string GetMsgStr()
    {
        // Any state other than Broken is reported as damaged.
        string msg = GetTankEquipSituation() == TankEquipSituation.Broken ? "被破坏了" : "受损了";
        string tankName = StringUtil.GetTankName(tankStat.id);
        if (this.isDipan)
        {
            return string.Format("{0} 的 底盘 {1}！", tankName, msg);
        }
        else
        {
            string tankEquipName = StringUtil.GetNameById(itemInstance.id);
            return string.Format("{0} 的 {1} {2}！", tankName, tankEquipName, msg);
        }
    }

    /// <summary>获得部件状态</summary>
    internal TankEquipSituation GetTankEquipSituation()
    {
        // The chassis reads TankStat and a part reads its ItemInstance, so the state lives on
        // those persistent objects.
        if (this.isDipan)
        {
            return tankStat.tankSituation;
        }
        else
        {
            return itemInstance.tankSituation;
        }
    }

    /// <summary>设置部件状态</summary>
    internal void SetTankEquipSituation(TankEquipSituation tankEquipSituation)
    {
        // Writes go to the same objects that GetTankEquipSituation reads, so the change persists
        // after battle.
        if (this.isDipan)
        {
            tankStat.tankSituation = tankEquipSituation;
        }
        else
        {
            itemInstance.tankSituation = tankEquipSituation;
        }
    }

    /// <summary>方法被重写：显示部件的名称用于报告异常</summary>
    public override string ToString()
    {
        // Used to name the part in error reports: "tank name + 的底盘" for the chassis, "tank name +
        // 的 + part name" for a part.
        string tankName = StringUtil.GetTankName(tankStat.id);
        if (this.isDipan)
        {
            return string.Format("{0}的底盘", tankName);
        }
        else
        {
            string tankEquipName = StringUtil.GetNameById(itemInstance.id);
            return string.Format("{0}的{1}", tankName, tankEquipName);
        }
    }
}
