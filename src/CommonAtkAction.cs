/*
 * Runs the shared BaseAtkAction attack flow with a firing point chosen here; its battle message
 * names the tank weapon or ammo item instead of the default text.
 */
using UnityEngine.Events;

/// <summary>
/// 普通攻击：武器/炮弹/敌人默认攻击用的行动脚本，全部走 BaseAtkAction 的流程，开火点取使用者的开火原点
/// （战车武器按孔位号）。
/// </summary>
public class CommonAtkAction : BaseAtkAction, I_Action
{
    public void Excute(BattleCommand bc, UnityAction onfinish)
    {
        OnExcute(bc, onfinish, () =>
        {
            // Tank weapons fire from the point named by the 1-based hole number, e.g. hole 0 gives
            // "1"; other sources pass null.
            string firePosName = this.bc.originType == BattleCommanType.TankWeapon ? (this.bc.holeIndex + 1).ToString() : null;
            firepos = this.bc.user.GetFirePos(firePosName);
        });
    }

    public override string HandleBattleMsg()
    {
        // 战车武器和炮弹报出发射的是什么
        if (bc.itemInstance != null && (bc.originType == BattleCommanType.TankWeapon || bc.originType == BattleCommanType.TankAmmo))
        {
            return bc.user.GetMsgAtk(bc.itemInstance.id);
        }
        return base.HandleBattleMsg();
    }
}
