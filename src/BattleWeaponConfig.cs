using UnityEngine;

/// <summary>
/// 武器预制体上的持有配置：角色出手时手里拿着的武器贴图和位置
/// </summary>
public class BattleWeaponConfig : MonoBehaviour
{
    public Sprite[] spriteArr;//0 持有，1 挥出（近身攻击）
    public Vector3 holdPos;//相对角色脚下的位置
}
