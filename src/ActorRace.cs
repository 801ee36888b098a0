/// <summary>
/// 角色种族
/// </summary>
public enum ActorRace
{
    Human,//人类
    Dog,//狗
    Xiong,//熊
}
