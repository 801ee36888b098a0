/*
 * Runs a melee command: after target handling, an empty target list finishes at once; otherwise
 * the battle message shows, and when it closes the user plays an armed or unarmed attack that
 * receives onfinish.
 */
using UnityEngine.Events;

/// <summary>
/// 近身攻击：近身武器和徒手（战斗场景 playerEmptyAction 物体）上的行动脚本。目标按 BaseAtkAction 过滤/补选，
/// 演出和结算交给 Battler：有武器走 HandlePlayerNearAtk，徒手走 HandlePlayerEmpty。
/// </summary>
public class NearAtkAction : BaseAtkAction, I_Action
{
    public void Excute(BattleCommand bc, UnityAction onfinish)
    {
        this.bc = bc;
        HandleTargets(() =>
        {
            if (bc.targets.Count == 0)
            {
                onfinish();
                return;
            }
            BattleMsgPanel.GetInstance().Open(HandleBattleMsg(), true, () =>
            {
                // No item instance means bare hands.
                if (bc.itemInstance == null)
                {
                    bc.user.HandlePlayerEmpty(bc, onfinish);
                }
                else
                {
                    bc.user.HandlePlayerNearAtk(bc, defAC, onfinish);
                }
            });
        });
    }
}
