/// <summary>
/// 伤害类型（战斗里结算用，和 AttackProperty 一一对应）
/// </summary>
public enum DamageType
{
    Normal,
    Fire,
    Ice,
    Electricity,
    Sound,
    Gas,
    Laser,
}
