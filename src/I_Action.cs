using UnityEngine.Events;

/// <summary>
/// 武器/道具/特技预制体上的行动脚本：执行一条战斗指令，演出和结算完后调用 onfinish
/// </summary>
public interface I_Action
{
    void Excute(BattleCommand bc, UnityAction onfinish);
}
