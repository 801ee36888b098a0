/*
 * Holds one enemy's base stats, rewards, drops, starting buffs, per-element resistances and battle
 * sprites as a component. GetSpeed passes base speed through legend_gaosu for the given battler,
 * and GetRes maps a damage type to its resistance field for the damage math.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敌人表的一行（挂在敌人 prefab 上，碰撞盒/开火点是它的组件和子物体）
/// </summary>
public class EnemyConfig : MonoBehaviour
{
    public string id;
    public BattlerType battlerType;
    public bool isBoss;
    public int hpMax;
    public int atk;
    public int def;
    public int hit;
    public int miss;
    public int speed;
    public int shiled;//盾值
    public float missRate = 0.05f;
    public float baojiRate = 0.05f;
    public int commandTimers = 1;//每回合行动次数
    public int exp;//打倒后获得的经验
    public int gold;//打倒后获得的金钱
    public List<StringIntConfig> dropItems = new List<StringIntConfig>();//掉落：id 物品，num 百分比概率
    public int defFire;
    public int defIce;
    public int defElectricity;
    public int defSound;
    public int defGas;
    public int defLaser;
    public Sprite[] spriteArr;//战斗图
    public List<StringIntConfig> startBuff = new List<StringIntConfig>();

    internal int GetSpeed(Battler battler)
    {
        return BuffUtil.legend_gaosu(battler, speed);
    }

    /// <summary>按伤害类型取抗性，普通伤害没有抗性</summary>
    internal int GetRes(DamageType type)
    {
        switch (type)
        {
            case DamageType.Fire:
                return defFire;
            case DamageType.Ice:
                return defIce;
            case DamageType.Electricity:
                return defElectricity;
            case DamageType.Sound:
                return defSound;
            case DamageType.Gas:
                return defGas;
            case DamageType.Laser:
                return defLaser;
        }
        // Normal and any type not listed fall through to 0, so Normal damage gets no resistance
        // reduction.
        return 0;
    }
}
