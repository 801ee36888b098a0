using UnityEngine;

/// <summary>
/// 敌群：挂在敌群对象上，子节点是各只怪（Battler）。isRandom 时开战按队伍人数掷出实际上场只数。
/// </summary>
public class EnemyGroupConfig : MonoBehaviour
{
    public bool isRandom;
}
