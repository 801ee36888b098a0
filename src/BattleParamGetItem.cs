/// <summary>本场获得的一项物品（按 key 合并数量）。</summary>
public class BattleParamGetItem
{
    public int num;
    public bool isAffix;
    public int legendLevel;
    public int affixStar;
    public string instanceId;
    public string dropToken;
    /// <summary>
    /// When null, BattleResult builds the item from the dictionary key, num and affixStar; isAffix
    /// and legendLevel are not read there.
    /// </summary>
    public ItemInstance item;

    public BattleParamGetItem(int num, bool isAffix, int legendLevel, int affixStar)
    {
        this.num = num;
        this.isAffix = isAffix;
        this.legendLevel = legendLevel;
        this.affixStar = affixStar;
    }
}
