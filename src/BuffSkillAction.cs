using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 特技：给使用者挂上 buffId（turnLeft 回合，强度 = 特技等级），由读这个 buff 的规则按特技数值起作用，
/// 如蓄力 soldier_0002 → jiang（下一次打击按 soldier_0002 的数值加成）。
/// </summary>
public class BuffSkillAction : MonoBehaviour, I_Action
{
    public string buffId;
    public int turnLeft = 1;

    public void Excute(BattleCommand bc, UnityAction onfinish)
    {
        BuffInstance bi = bc.user.AddBuff(buffId, turnLeft);
        if (bi != null && bc.skillInstance != null)
        {
            bi.intensity = bc.skillInstance.skillLevel;
        }
        BattleMsgPanel.GetInstance().Open(bc.user.GetMsgAtkWithText(StringUtil.GetNameById(bc.originId)), true, onfinish);
    }
}
