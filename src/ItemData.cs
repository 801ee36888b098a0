using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 物品表的一行（挂在物品 prefab 上；武器的攻击动作也挂在同一个物体上）
/// </summary>
public class ItemData : MonoBehaviour
{
    public string id;
    public ItemType itemType;
    public int value;//武器攻击力 / 防具防御 / 回复量
    public int def;//防具盾值、战车部件防御
    public int speed;//防具加速度
    public int hit;//电脑命中
    public int miss;//电脑回避
    public float hitRate;//电脑命中率加成
    public float missRate;//电脑回避率加成
    /// <summary>
    /// When an ItemInstance is built without a positive ammo count, it copies this value into
    /// ammoNum, so -1 carries over as unlimited.
    /// </summary>
    public int ammoMax = -1;//弹药上限，-1 为无限
    public bool canUseInBattle;
    public AttackProperty attackProperty;
    public WeaponDestanceType weaponDistanceType;
    public AttackRange attackRange = AttackRange.SingleEnemy;
    public int atkTimes = 1;//每次使用的攻击次数
    public float damageFixRate = 1f;//炮弹伤害系数
    public int defFire;
    public int defIce;
    public int defElectricity;
    public int defSound;
    public int defGas;
    public int defLaser;
    /// <summary>
    /// The weapon affix and the computer affix are separate ids, so one item can carry both.
    /// </summary>
    public string weaponAffixId;//武器自带词条
    public string computerAffixId;//电脑攻击词条
    public List<StringIntConfig> startBuff = new List<StringIntConfig>();//开战 buff
}
