/// <summary>
/// 显示用文字
/// </summary>
public static class StringUtil
{
    /// <summary>名称表里的名字；表里没有时原样返回 id</summary>
    internal static string GetNameById(string id)
    {
        if (string.IsNullOrEmpty(id)) return "";
        NameXmlData data;
        // An entry with an empty name also falls back to the id.
        if (DataUtil.nameDataDic.TryGetValue(id, out data) && data != null && !string.IsNullOrEmpty(data.name))
        {
            return data.name;
        }
        return id;
    }

    /// <summary>职业名</summary>
    internal static string GetPropName(ActorProfession prof)
    {
        // The enum member's name is the lookup key, and it is also the text shown when the table
        // has no entry.
        return GetNameById(prof.ToString());
    }

    /// <summary>战车 id → 底盘 id：先查存档里的车，再查底盘表；都没有为 null</summary>
    internal static string GetDipanIdByTankId(string tankId)
    {
        if (string.IsNullOrEmpty(tankId)) return null;
        var sp = SaveManager.GetSavePlayer();
        TankStat tank = sp != null ? sp.GetTankStatById(tankId) : null;
        if (tank != null && !string.IsNullOrEmpty(tank.dipanId))
        {
            return tank.dipanId;
        }
        // Falls back to treating the tank id as a chassis id. This holds for tanks built with
        // TankStat(dipanId, isRent), which use the chassis id as their id.
        if (DataUtil.tankConfigDic.ContainsKey(tankId))
        {
            return tankId;
        }
        return null;
    }

    /// <summary>战车显示名：存档里改过名用改的名，否则底盘名</summary>
    internal static string GetTankName(string tankId)
    {
        var sp = SaveManager.GetSavePlayer();
        string name;
        if (sp != null && sp.nameDic != null && tankId != null && sp.nameDic.TryGetValue(tankId, out name) && !string.IsNullOrEmpty(name))
        {
            return name;
        }
        // The order is: a rename in the save, then the chassis name, then the raw tank id.
        return GetNameById(GetDipanIdByTankId(tankId) ?? tankId);
    }

    /// <summary>同 GetTankName，出错时为空串</summary>
    internal static string GetTankNameSafe(string tankId)
    {
        try
        {
            return GetTankName(tankId);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>同名敌人的后缀：0 → A，1 → B ……</summary>
    internal static string GetSortName(int index)
    {
        // Wraps every 26: index 25 → Z, and 26 → A again.
        return ((char)('A' + index % 26)).ToString();
    }

    /// <summary>按品质（星级）上色的富文本</summary>
    internal static string GetQualityColorText(string text, int level)
    {
        string color;
        // Level 3 and above all share the last color; 0 and below are white.
        if (level <= 0) color = "#FFFFFF";
        else if (level == 1) color = "#4FC3F7";
        else if (level == 2) color = "#BA68C8";
        else color = "#FFB300";
        return "<color=" + color + ">" + text + "</color>";
    }
}
