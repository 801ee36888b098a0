using System;

/// <summary>
/// 单位身上的一个 buff：剩余回合、强度、动画对象名和附加数值
/// </summary>
[Serializable]
public class BuffInstance
{
    public string id;
    public int turnLeft;//剩余回合
    public int intensity;//强度
    public string animId;//挂在单位身上的动画对象名，buff 结束时销毁
    public string remark;//附加数值，文本（如 "25" 或 "3-5"）

    /// <summary>
    /// Parameterless constructor for serialization. id, animId and remark stay null.
    /// </summary>
    public BuffInstance()
    {
    }

    public BuffInstance(BuffConfig bc, int turnLeft, int intensity)
    {
        // 配置挂在以 buff id 命名的预制体上
        this.id = bc != null ? bc.gameObject.name : null;
        this.turnLeft = turnLeft;
        this.intensity = intensity;
    }
}
