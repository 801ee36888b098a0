/// <summary>
/// 野外装备掉落：本场战斗是否发生在野外地图上的某个位置。
/// 是 ⇒ 服务端掉落按「地图 + 坐标」定位（world:yier:地图:x:y），否则只按 world 掷。
/// </summary>
public static class YierEquipmentDrops
{
    public static bool IsBattleInYier
    {
        get { return !string.IsNullOrEmpty(BattleParam.locId); }
    }
}
