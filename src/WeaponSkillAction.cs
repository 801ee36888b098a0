/*
 * Runs a hunter special on foot. It applies the skill's buff, then replays the user's first
 * equipped human weapon against the skill's targets through that weapon's own I_Action. The attack
 * is announced in the battle message panel, and the weapon action starts only from the panel's
 * callback. That action receives onfinish, wrapped with the weapon's affix buffs when item data
 * was found.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 步行时的猎人特技（如狙击 hunter_0002）：先按特技挂上 buff（BuffUtil.hunter_0002），再用第一件人类武器
/// （没有就徒手）打选中的目标，和车上借第一件战车武器出手一样。
/// </summary>
public class WeaponSkillAction : MonoBehaviour, I_Action
{
    public void Excute(BattleCommand bc, UnityAction onfinish)
    {
        BuffUtil.hunter_0002(bc);
        ItemInstance weapon = null;
        // Takes the first non-null item among equipped slots 0 to 2; if all three are empty,
        // weapon stays null and the player's empty action is used.
        for (int i = 0; i < 3 && weapon == null; i++)
        {
            weapon = bc.user.actorStat.equiped[i];
        }
        BattleCommand wbc = BattleCommand.NewForHumanWeapon(bc.user, weapon);
        wbc.targets = bc.targets;
        ItemData itemData = null;
        // When the weapon id has no item data, itemData stays null, so the empty action runs and
        // onfinish is passed on unwrapped.
        GameObject actionObj = weapon != null && DataUtil.TryGetItemData(weapon.id, out itemData) ? itemData.gameObject : BattleManager.GetInstance().playerEmptyAction;
        I_Action action = actionObj != null ? actionObj.GetComponent<I_Action>() : null;
        // With no action to run, onfinish is called at once and no message shows, but the buff
        // from the first line has already been applied.
        if (action == null)
        {
            onfinish();
            return;
        }
        BattleMsgPanel.GetInstance().Open(bc.user.GetMsgAtkWithText(StringUtil.GetNameById(bc.originId)), true,
            () => action.Excute(wbc, itemData != null ? BattleManager.AddAffixBuffsForAction(bc.user, weapon, itemData, onfinish) : onfinish));
    }
}
