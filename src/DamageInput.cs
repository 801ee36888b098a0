/*
 * Resolves one hit inside the constructor: the fixed-damage constructor only stores an amount,
 * while the command constructors pick a damage type, roll a miss and otherwise run CalcDamage.
 * CalcDamage takes attack from GetAtk, subtracts half the adjusted defense, applies resistance and
 * then a long fixed-order chain of BuffUtil passes, each feeding the next, so moving a call
 * changes results. The rolls happen here, so building the same input twice can give different
 * damage, crit and miss outcomes.
 */
using UnityEngine;

/// <summary>
/// 一次打击的结算输入。按指令生成时当场算好：命中判定、攻击、防御、抗性、暴击和各 buff/词条规则，
/// 得到最终伤害；由 BattleManager.ApplyDamageCommon 在受击演出后应用到目标身上。
/// </summary>
public class DamageInput
{
    public Battler atker;//攻击者，状态伤害为 null
    public Battler defer;//受击者
    public BattleCommand bc;
    public int damage;
    public DamageType type = DamageType.Normal;
    public bool isMiss;
    public bool isBaoji;//暴击
    public int healTargetPending;//词条"恶"判定给受击者的回复量

    /// <summary>
    /// 固定伤害（燃烧、冰冻、流血、中酸等），不判定命中
    /// </summary>
    public DamageInput(int damage, Battler atker, Battler defer, DamageType type)
    {
        this.damage = damage;
        this.atker = atker;
        this.defer = defer;
        this.type = type;
    }

    public DamageInput(BattleCommand bc, Battler target) : this(bc, target, GetCommandDamageType(bc))
    {
    }

    public DamageInput(BattleCommand bc, Battler target, DamageType type)
    {
        this.bc = bc;
        this.atker = bc.user;
        this.defer = target;
        this.type = type;
        // A miss skips CalcDamage entirely, so none of its rolls or buff passes run and isBaoji
        // stays false.
        if (IsMissed())
        {
            isMiss = true;
            damage = 0;
            return;
        }
        damage = CalcDamage();
    }

    /// <summary>
    /// A command with no item, or whose item id is not in the table, deals Normal damage.
    /// </summary>
    private static DamageType GetCommandDamageType(BattleCommand bc)
    {
        if (bc.itemInstance != null && DataUtil.TryGetItemData(bc.itemInstance.id, out var itemData) && itemData != null)
        {
            return BuffUtil.GetDamageType(itemData, bc.itemInstance, bc.user);
        }
        return DamageType.Normal;
    }

    /// <summary>
    /// 闪避率 = 受击者闪避率 - 攻击者命中加成（命中率超过 1 的部分）+ (闪避等级 - 命中等级)%。
    /// 打自己人不会落空。
    /// </summary>
    private bool IsMissed()
    {
        if (atker.battlerTeam == defer.battlerTeam) return false;
        // Example: defender rate 0.10, attacker hit rate 1.20, defender miss 30, attacker hit 10
        // gives 0.10 - 0.20 + 0.20 = 0.10; any result at or below 0 never misses.
        float missRate = defer.GetMissRate(bc) - (atker.GetHitRate() - 1f) + (defer.GetMiss() - atker.GetHit()) / 100f;
        return UnityEngine.Random.Range(0f, 1f) < missRate;
    }

    /// <summary>
    /// 攻击力：敌人按配置与传奇/buff；车上武器、炮弹、电脑按物品数值；人类武器按力量+武器；
    /// 特技按第一件武器的攻击力乘特技的第一个百分比；道具按物品数值。
    /// </summary>
    private int GetAtk()
    {
        // Without actorStat the attacker is an enemy, and the command's source type is not
        // consulted.
        if (atker.actorStat == null) return atker.GetEnemyAtk();

        ItemData itemData = null;
        if (bc.itemInstance != null) DataUtil.TryGetItemData(bc.itemInstance.id, out itemData);
        int atk;
        switch (bc.originType)
        {
            case BattleCommanType.TankWeapon:
            case BattleCommanType.TankAmmo:
            case BattleCommanType.TankComputer:
            case BattleCommanType.HumanItem:
                // An item missing from the table gives 0 attack here.
                atk = itemData != null ? itemData.value : 0;
                break;
            case BattleCommanType.HumanSkill:
                atk = atker.actorStat.GetAtkByIndex(0);
                if (bc.skillInstance != null && DataUtil.TryGetSkillConfig(bc.skillInstance.id, out var sc) && sc != null)
                {
                    I_Number number = sc.gameObject.GetComponent<I_Number>();
                    int[] arr = number != null ? number.GetNumber(bc.skillInstance.skillLevel) : null;
                    // Integer math: weapon attack 80 at 150 gives 80*150/100 = 120; without a
                    // skill config or numbers the plain weapon attack is used.
                    if (arr != null && arr.Length > 0) atk = atk * arr[0] / 100;
                }
                break;
            default:
                atk = atker.GetAtkByHumanWeapon(itemData, bc.itemInstance);
                break;
        }
        // Every actor attack source ends in this zisekutou pass, skills and items included.
        return BuffUtil.zisekutou(atk, atker);
    }

    private int CalcDamage()
    {
        int atk = GetAtk();

        // Defense goes through four adjustments in this order before rollZhongzhan may set it to
        // 0.
        int def = defer.GetDef();
        def = BuffUtil.affix_wangqie(def, atker, defer);
        def = BuffUtil.zhongGangdan(def, atker, defer);
        def = BuffUtil.ningsong(def, atker, defer);
        def = BuffUtil.maxieer2(def, defer);
        // 重斩：无视防御
        if (BuffUtil.rollZhongzhan(atker)) def = 0;

        // 基础伤害 = 攻击 - 防御/2，上下浮动 10%，至少 1
        int dmg = (int)((atk - def / 2) * UnityEngine.Random.Range(0.9f, 1.1f));
        // Example: atk 100, def 40 gives 80, scaled to about 72..88; atk 10, def 40 gives -10 and
        // is lifted to 1. def/2 is integer division and the cast truncates toward zero.
        if (dmg < 1) dmg = 1;

        // 抗性按 256 计：256 完全免疫
        int res = defer.GetRes(type);
        // Example: dmg 80, res 64 gives 80*192/256 = 60; res 256 or more gives 0, which the floor
        // of 1 above does not undo.
        if (res > 0) dmg = dmg * Mathf.Max(0, 256 - res) / 256;

        // 属性词条（本次伤害类型就是武器原本的类型）
        dmg = BuffUtil.affix_relie(dmg, atker, type, type);
        dmg = BuffUtil.affix_linlie(dmg, atker, type, type);
        dmg = BuffUtil.affix_jilie(dmg, atker, type, type);
        dmg = BuffUtil.affix_duwang(dmg, atker, type, type);
        dmg = BuffUtil.affix_pili(dmg, atker, type, type);
        dmg = BuffUtil.affix_zhener(dmg, atker, type, type);

        // 暴击
        if (UnityEngine.Random.Range(0f, 1f) < atker.GetBaojiRate())
        {
            isBaoji = true;
            // The crit multiplier scales the value already reduced by resistance and the element
            // passes.
            dmg = (int)(dmg * atker.GetBaoshangRate());
        }

        // 武器与弹种修正
        dmg = BuffUtil.damageFix(dmg, bc);
        dmg = BuffUtil.liudan(dmg, bc);
        // The product is truncated back to int after the whole multiplier is applied.
        dmg = (int)(dmg * (1 + BuffUtil.affix_shuangdan(atker)));

        // 攻击方的词条与 buff
        dmg = BuffUtil.jiang(dmg, atker);
        dmg = BuffUtil.affix_xiangong(dmg, atker, defer);
        dmg = BuffUtil.affix_poshi(dmg, atker, defer);
        dmg = BuffUtil.affix_xinyan(dmg, atker, defer);
        dmg = BuffUtil.affix_yuqiang(dmg, atker, defer);
        dmg = BuffUtil.banshouluanwu(dmg, defer, atker);
        dmg = BuffUtil.affix_saoshe(dmg, bc, atker, defer);
        dmg = BuffUtil.affix_chaohui(dmg, atker);
        dmg = BuffUtil.affix_zhennv(dmg, atker, defer, bc);

        // 受击方的状态
        dmg = BuffUtil.chongzhuang(dmg, atker, defer);
        dmg = BuffUtil.sleep(dmg, defer);
        dmg = BuffUtil.wanbahua3(dmg, atker, defer);
        dmg = BuffUtil.damageResist(dmg, atker, defer);
        dmg = BuffUtil.bahuajia(dmg, defer);
        // A non-null result means the defender carries the fangyu buff; halving is integer
        // division, so 1 becomes 0.
        if (defer.GetBuffNum(BuffID.fangyu) != null)
        {
            dmg /= 2;//防御中伤害减半
        }

        // 难度与财富修正，最后是概率词条
        dmg = BuffUtil.damageGoldLegendFix(dmg, atker, defer);
        dmg = BuffUtil.damageFixByGameDifficulty(dmg, atker, defer);
        dmg = BuffUtil.affixProc(dmg, atker, defer, this);
        // Later passes may push the value below zero; it is clamped to 0 here, unlike the floor of
        // 1 right after defense.
        return Mathf.Max(0, dmg);
    }
}
