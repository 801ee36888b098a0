using System;

/// <summary>
/// 名称表的一行：id → 显示名
/// </summary>
[Serializable]
public class NameXmlData
{
    public string id;
    public string name;
}
