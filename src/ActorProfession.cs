/// <summary>
/// 角色职业（DataUtil.profConfigDic 以 ToString() 为键）
/// </summary>
public enum ActorProfession
{
    Hunter,//猎人
    Soldier,//战士
    Mechanic,//机械师
    Dog,//战犬
}
