/*
 * A skill table row held as a component; GetNumber combines the level-1 numbers with per-level
 * growth to give the values for a given level.
 */
using UnityEngine;

/// <summary>
/// 特技表的一行（特技动作挂在同一个物体上）。数值表：numbers 是 1 级的数值，每升一级加 numbersGrow。
/// </summary>
public class SkillConfig : MonoBehaviour, I_Number
{
    public string id;
    public SkillType type;
    public int useTimes;//1 级时的使用次数
    public AttackRange attackRange = AttackRange.SingleEnemy;
    public int[] numbers = new int[0];
    public int[] numbersGrow = new int[0];

    public int[] GetNumber(int level)
    {
        int[] ret = new int[numbers.Length];
        for (int i = 0; i < numbers.Length; i++)
        {
            int grow = i < numbersGrow.Length ? numbersGrow[i] : 0;
            // Level 3 with numbers [10, 5] and numbersGrow [2] gives [14, 5]; a missing growth
            // entry counts as 0.
            ret[i] = numbers[i] + grow * (level - 1);
        }
        return ret;
    }
}
