using UnityEngine;

/// <summary>
/// 战斗 buff 预制体上的配置（预制体名即 buff id）
/// </summary>
public class BuffConfig : MonoBehaviour
{
    public int maxIntensity = 99;//强度上限
    public int maxTurnLeft = 99;//回合上限
    public float damageTransIntensityRate;//伤害转强度的比率（燃烧、冰冻等按伤害挂强度）
}
