using System.Collections.Generic;

/// <summary>
/// 特技配置上的战前 buff：按特技等级给出开战时挂上的 buff
/// </summary>
public interface I_BuffGet
{
    List<BuffInstance> GetBuffInstances(int level);
}
