/*
 * Runs a recovery item as a battle action. HandleTargets settles the final targets, then each
 * target is healed by the item's value and one message line per target is queued on the battle
 * manager.
 */
using System.Collections.Generic;
using UnityEngine.Events;

/// <summary>
/// 回复道具：给每个目标回复物品数值的 HP（选的目标已倒下时按作用范围补选）。道具的数量在 BattleManager 执行时扣掉。
/// </summary>
public class HumanRecoverAction : BaseAtkAction, I_Action
{
    public void Excute(BattleCommand bc, UnityAction onfinish)
    {
        this.bc = bc;
        HandleTargets(() =>
        {
            DataUtil.TryGetItemData(bc.originId, out ItemData itemData);
            // An unknown item id leaves itemData null, so every target is healed by 0.
            int value = itemData != null ? itemData.value : 0;
            List<string> lines = new List<string> { bc.user.GetMsgAtkWithText("使用了" + StringUtil.GetNameById(bc.originId)) };
            foreach (Battler target in bc.targets)
            {
                int last = target.GetHp();
                BattleManager.HealBattler(target, value);
                // Reports the HP change measured around HealBattler, not the item value. For
                // example, HP 80 before and 100 after reports 20.
                lines.Add(string.Format("{0}恢复了{1}点HP", target.GetBattlerName(), target.GetHp() - last));
            }
            BattleMenuPanel.GetInstance().RefreshBottom();
            BattleManager.GetInstance().ShowLines(lines, 0, true, onfinish);
        });
    }
}
