/// <summary>
/// 武器攻击属性（装备上的抗性按这个取）
/// </summary>
public enum AttackProperty
{
    Normal,
    Fire,
    Ice,
    Electricity,
    Sound,
    Gas,
    Laser,
}
