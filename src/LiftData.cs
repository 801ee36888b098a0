/*
 * Table row for one lift stop, pairing a map with a teleport point inside it.
 */
using System;

/// <summary>
/// 电梯（传送点）一行：id、所在地图、地图内的传送点、显示名
/// </summary>
[Serializable]
public class LiftData
{
    public string id;
    public string locId;
    public string tpId;
    public string name;
}
