/*
 * Handles the host side of team battles. The host receives commands uploaded or withdrawn by a
 * teammate and merges them into its command phase. A command goes through the normal
 * OnNewBattleCommand path when the host is waiting on that unit or has no menu open. Otherwise it
 * is stored in commandingBattlers without disturbing the local menu. The mirror side replays host
 * events through ExecActionOrFinish.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

// 联队战斗：主机收参战端（PVP 对手）上传 / 撤回的指令，参战端照主机的事件回放行动（由 TeamBattleRemote 调用）。
public partial class BattleManager : MonoBehaviour
{
    /// <summary>
    /// 主机：队友上传的指令。正等着的就是这个单位（或本机没开菜单）时照下达指令流转，
    /// 本机正在给自己的单位选指令时只记下，不打断本机的菜单。回合已开打的忽略。
    /// </summary>
    internal void OnRemoteCommand(Battler b, BattleCommand bc)
    {
        // Input is ignored once the round is executing or settling, or once the unit is down.
        if (_roundExecuting || _settleStarted || !IsAlive(b))
        {
            Debug.Log("[TeamBattle] 回合已开打 / 单位已倒下 → 忽略队友指令 " + TeamBattleClient.WhoOf(b));
            return;
        }
        _idleStreak = 0;
        BattleMenuPanel panel = BattleMenuPanel.GetInstance();
        if (_idleBattler == b || panel == null || !panel.IsActive)
        {
            OnNewBattleCommand(b, bc);
            return;
        }
        // A stored command replaces any earlier pending entry for the same unit, so each unit
        // keeps one command.
        int index = commandingBattlers.FindIndex(e => e.battler == b);
        if (index >= 0)
        {
            commandingBattlers[index] = (b, new List<BattleCommand> { bc });
        }
        else
        {
            commandingBattlers.Add((b, new List<BattleCommand> { bc }));
        }
        RefreshCommandCounts(true);
    }

    /// <summary>主机：队友撤回了还没执行的指令，这个单位重新等他下达。</summary>
    internal void OnRemoteCancel(Battler b)
    {
        // RemoveAll returns the number of entries removed; when nothing was pending for this unit
        // the call does nothing.
        if (_roundExecuting || _settleStarted || commandingBattlers.RemoveAll(e => e.battler == b) == 0)
        {
            return;
        }
        RefreshCommandCounts(true);
        BattleMenuPanel panel = BattleMenuPanel.GetInstance();
        // The phase advances only when no local menu is open, so the host's own selection is not
        // interrupted.
        if (panel == null || !panel.IsActive)
        {
            AdvanceCommandPhase();
        }
    }

    /// <summary>参战端：照主机的事件演这条指令，演完回调（不走本机的回合流转）。</summary>
    internal void PlayMirrorAction(GameObject actionObj, BattleCommand bc, UnityAction onDone)
    {
        ExecActionOrFinish(actionObj, bc, onDone, "镜像回放");
    }
}
