using System;

/// <summary>
/// 概率词条的配置：按星数算触发率，触发（善）乘 procDamageMult；
/// 未触发（恶）时，failHealTargetPct>0 则伤害归零并把这一份回复给目标，否则乘 failDamageMult。
/// </summary>
[Serializable]
public class AffixProcCfg
{
    public string id;//词条 id（= 攻击者身上的 buff id）
    public float baseRate;//基础触发率
    public float ratePerStar;//每星增加的触发率
    /// <summary>
    /// A multiplier of 1 leaves the damage unchanged.
    /// </summary>
    public float procDamageMult = 1f;
    public float failDamageMult = 1f;
    public float failHealTargetPct;
}
