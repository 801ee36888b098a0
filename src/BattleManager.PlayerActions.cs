/*
 * Runs the player-side flow of a battle round, from confirmed commands to the next turn and, at
 * the end, the teardown. OnPlayerOkAllCommand rolls speeds, queues enemy commands, sorts
 * commandingBattlers by speed and passes control to HandleBattlerCommand. HandleActionPlayer
 * broadcasts each act to TeamBattleClient, adds temporary affix buffs, spends items or ammo and
 * runs the action through ExecActionOrFinish, which lets a command finish at most once even when
 * its action script throws. When no commands remain, buff, death and legend checks run in a
 * callback chain before OnBattleStartPlayerOperation opens the next turn. OnBattleEnd runs once
 * per battle, settles the result, fires one-shot win or lose callbacks and unloads the battle
 * scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

public partial class BattleManager : MonoBehaviour
{
    /// <summary>
    /// Shows a waiting tip through BattleMsgPanel, throttled by _waitMateTipTimer, which grows on
    /// every call. New text or force reopens the panel and resets the timer. The same text is
    /// reopened only after WaitMateTipResec seconds. A null text clears the tip instead.
    /// </summary>
    private void WaitMatePlaybackTip(bool force, string text)
    {
        // Unscaled time keeps the throttle running even when Time.timeScale is changed.
        _waitMateTipTimer += Time.unscaledDeltaTime;
        if (text == null)
        {
            ClearWaitMateTip();
            return;
        }
        // If WaitMateTipResec were 5, calls with the same text at 1 s and 3 s return here, and the
        // first call after 5 s reopens the panel.
        if (!force && text == _waitMateTipText && _waitMateTipTimer < WaitMateTipResec)
        {
            return;
        }
        _waitMateTipTimer = 0f;
        _waitMateTipText = text;
        BattleMsgPanel panel = BattleMsgPanel.GetInstance();
        if (panel != null)
        {
            // The completion callback is empty, so nothing waits on this panel closing.
            panel.OpenAuto(text, true, () => { }, 3f, false);
        }
    }

    /// <summary>
    /// Ends the battle. The _battleEndStarted latch turns any later call into a logged no-op, so
    /// settlement, callbacks, the scene unload and the GameManager notification cannot run twice.
    /// </summary>
    internal void OnBattleEnd(bool isAlive, bool isWin)
    {
        if (_battleEndStarted)
        {
            Debug.LogWarning("[Battle] OnBattleEnd 重复调用，忽略 isAlive=" + isAlive + " isWin=" + isWin);
            return;
        }
        _battleEndStarted = true;
        Debug.Log("[Battle] ★OnBattleEnd accepted isAlive=" + isAlive + " isWin=" + isWin);

        // A non-empty storySoloActorId marks a story solo battle, which skips the end broadcast to
        // TeamBattleClient further down.
        bool isStorySolo = !string.IsNullOrEmpty(BattleParam.storySoloActorId);
        bool friendly = BattleRules.Friendly;
        // Captured now because BattleRules.ClearFriendly is called later in this method.
        LastBattleFriendly = friendly;

        HideBattleTip();
        StopIdleTimer();
        // Mate playback and broadcast state is reset so nothing from this battle carries into the
        // next one.
        _matePlaybackWaiting = false;
        _matePlaybackWaitWarned = false;
        _matePlaybackWaitFrom = -999f;
        _endBroadcastToMates = false;
        _mateGateDiagnosed = false;
        EndCommandPhase();
        BattleSnapshotFeature.ClearOnBattleEnd();
        RuntimeEnemyGroup.DestroyLastBuilt();

        if (!isAlive && !string.IsNullOrEmpty(SaveManager.GetSavePlayer().qianyinTankId))
        {
            GameManager.GetInstance().QianyinOff(SaveManager.GetSavePlayer().qianyinTankId);
        }

        SavePlayer savePlayer = SaveManager.GetSavePlayer();
        // A friendly match skips all settlement. A real win records each killed wanted id and adds
        // GetLegendAttentionBase to legendAttention. A real loss halves a positive
        // legendAttention, e.g. 30 becomes 15.
        if (friendly)
        {
            Debug.Log("[PVP] 友好对战收尾：跳过胜负结算（不记赏金首、不动传说关注度） isWin=" + isWin + " isAlive=" + isAlive);
        }
        else if (isWin)
        {
            foreach (string wantedId in beKilledWantedList)
            {
                savePlayer.OnKillWanted(wantedId);
            }
            float attentionBase = savePlayer.GetLegendAttentionBase();
            savePlayer.legendAttention += attentionBase;
        }
        else if (savePlayer.legendAttention > 0f)
        {
            savePlayer.legendAttention /= 2f;
        }

        // armorCD is reset to 0 on every saved tank, whatever the outcome.
        foreach (TankStat tank in savePlayer.tanks)
        {
            tank.armorCD = 0;
        }
        TankStat.RestoreBattleBrokenParts();

        // A friendly match rolls saved state back through BattleFriendlySnapshot. An exception
        // there is only logged, so the rest of the teardown still runs.
        if (friendly)
        {
            try
            {
                BattleFriendlySnapshot.Restore();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[PVP] 快照回滚异常（已忽略，不挡收尾）：" + ex.Message);
            }
            BattleRules.ClearFriendly();
        }

        // Each callback fires only for its own outcome but is cleared either way, so a callback
        // set for this battle never carries into the next.
        if (BattleParam.onWinBattleAction != null)
        {
            if (isWin)
            {
                BattleParam.onWinBattleAction.Invoke();
            }
            BattleParam.onWinBattleAction = null;
        }
        if (BattleParam.onLoseBattleAction != null)
        {
            if (!isWin)
            {
                BattleParam.onLoseBattleAction.Invoke();
            }
            BattleParam.onLoseBattleAction = null;
        }

        BattleParam.OnBattleEnd();
        BattleResult.Fill(isAlive, isWin);

        if (!isStorySolo)
        {
            if (!_endBroadcastToMates)
            {
                TeamBattleClient.BroadcastEnd(isWin, isAlive);
            }
            TeamBattleClient.ReportBattleEnding();
        }

        // UnloadSceneAsync only starts the unload, so GameManager is told the result before the
        // scene has finished unloading.
        SceneManager.UnloadSceneAsync(SceneID.Battle);
        GameManager.GetInstance().OnBattleEnd(isAlive, isWin);
    }

    /// <summary>
    /// Places player units in a column at x 4.5, spaced 1.5 apart, centred per count, e.g. with 3
    /// units index 1 sits at y 1.4. A count of 1 ignores index. Any count other than 1 to 3 uses
    /// the four-slot layout, where index must be 0 to 3 or the array access throws.
    /// </summary>
    public Vector2 GetPlayerInitPos(int index)
    {
        if (playerInitCount == 1)
        {
            return new Vector2(4.5f, 1.6f);
        }
        if (playerInitCount == 2)
        {
            return new Vector2[] { new Vector2(4.5f, 2.3f), new Vector2(4.5f, 0.8f) }[index];
        }
        if (playerInitCount == 3)
        {
            return new Vector2[] { new Vector2(4.5f, 2.9f), new Vector2(4.5f, 1.4f), new Vector2(4.5f, -0.1f) }[index];
        }
        return new Vector2[] { new Vector2(4.5f, 3.4f), new Vector2(4.5f, 1.9f), new Vector2(4.5f, 0.4f), new Vector2(4.5f, -1.1f) }[index];
    }

    /// <summary>
    /// Resolves the targets through GetTargetListByRangeCore, then stores the first one through
    /// NoteResolvedTargetsForSync before returning the list unchanged.
    /// </summary>
    internal List<Battler> GetTargetListByRange(Battler user, AttackRange originRange)
    {
        List<Battler> targets = GetTargetListByRangeCore(user, originRange);
        NoteResolvedTargetsForSync(user, targets);
        return targets;
    }

    /// <summary>
    /// Keeps only the first resolved target in _lastProbedTargets. Null or empty input leaves the
    /// previous value in place.
    /// </summary>
    private void NoteResolvedTargetsForSync(Battler user, List<Battler> list)
    {
        if (user == null || list == null || list.Count == 0)
        {
            return;
        }
        _lastProbedTargets = list.Count > 0 ? list[0] : null;
    }

    /// <summary>
    /// Fills in the target of the executing command from the first real hit when that command was
    /// dispatched without targets, then reports it with TeamBattleClient.NoteActionTargetsResolved.
    /// Hits by anyone other than the command's user are ignored.
    /// </summary>
    internal void NoteRealHit(Battler atker, Battler victim)
    {
        if (atker == null || victim == null)
        {
            return;
        }
        BattleCommand command = _executingCommand;
        if (command == null || command.user != atker)
        {
            return;
        }
        // Once targets holds an entry, later hits on the same command stop here, so only the first
        // victim is recorded.
        if (command.targets != null && command.targets.Count > 0)
        {
            return;
        }
        if (command.targets == null)
        {
            command.targets = new List<Battler>();
        }
        command.targets.Add(victim);
        TeamBattleClient.NoteActionTargetsResolved(command);
    }

    /// <summary>
    /// Builds the target list from the range. Only the cover checks filter on HP, so enemy lists
    /// include fallen enemies and friend lists include the user. Ranges not handled here return an
    /// empty list.
    /// </summary>
    internal List<Battler> GetTargetListByRangeCore(Battler user, AttackRange originRange)
    {
        List<Battler> result = new List<Battler>();
        if (originRange == AttackRange.SingleEnemy || originRange == AttackRange.SectorEnemy
            || originRange == AttackRange.CircleEnemy || originRange == AttackRange.ThroughEnemy)
        {
            // A story cover always takes every single, sector, circle or through hit; an ordinary
            // cover takes it 90 percent of the time, e.g. a random 0.95 falls through to all
            // enemies. A fallen unit keeps its buffs but covers nobody.
            List<Battler> storyCovers = battlers.Where(b => b.battlerTeam != user.battlerTeam && b.GetHp() > 0 && b.GetBuffNum(BuffID.storyYanhu) != null).ToList();
            if (storyCovers != null && storyCovers.Count > 0)
            {
                return storyCovers;
            }
            List<Battler> covers = battlers.Where(b => b.battlerTeam != user.battlerTeam && b.GetHp() > 0 && b.GetBuffNum(BuffID.yanhu) != null).ToList();
            // The random roll happens only when at least one living enemy holds the yanhu buff.
            // Without one, the hit goes straight to all enemies.
            if (covers != null && covers.Count > 0 && UnityEngine.Random.Range(0f, 1f) < 0.9f)
            {
                return covers;
            }
            foreach (Battler battler in battlers)
            {
                if (battler.battlerTeam != user.battlerTeam)
                {
                    result.Add(battler);
                }
            }
        }
        else if (originRange == AttackRange.AllEnemy)
        {
            // AllEnemy bypasses both cover checks, so covers never draw area hits.
            foreach (Battler battler in battlers)
            {
                if (battler.battlerTeam != user.battlerTeam)
                {
                    result.Add(battler);
                }
            }
        }
        else if (originRange == AttackRange.Self)
        {
            result.Add(user);
        }
        else if (originRange == AttackRange.SingleFriend || originRange == AttackRange.AllFriend)
        {
            // SingleFriend is not narrowed to one battler here; both friend ranges return the
            // whole team.
            foreach (Battler battler in battlers)
            {
                if (battler.battlerTeam == user.battlerTeam)
                {
                    result.Add(battler);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Starts executing a round once all commands are in, rolling speeds, queuing enemy commands
    /// and applying the player's defence and cover buffs before the first action.
    /// </summary>
    internal void OnPlayerOkAllCommand()
    {
        // A second start is refused while the flow token is still open or enemy commands are still
        // queued; otherwise one round would hold two sets of enemy commands and rerolled speeds.
        // E.g. _flowCmdSeq 4 with _flowCmdClosedSeq 3 is ignored.
        if ((_flowCmdSeq > 0 && _flowCmdClosedSeq != _flowCmdSeq) || AnyEnemyCommandQueued())
        {
            Debug.LogWarning("[Battle] 这一轮已经开过打/上一轮尚未收尾 → 忽略本次\"再开打\"（防止一轮塞进两套敌人指令 / 重掷速度）〔令牌=" + _flowCmdClosedSeq + "/" + _flowCmdSeq + " 敌人指令在队=" + AnyEnemyCommandQueued() + "〕");
            return;
        }
        _roundExecuting = true;
        // In lockstep mode, TeamBattleClient receives cmdClose before any speed is rolled.
        if (LockstepWindow)
        {
            TeamBattleClient.BroadcastCmdWindow("cmdClose", "");
        }
        foreach (Battler battler in battlers)
        {
            battler.OnBigTurnStart();
            battler.RandomSpeed();
            // Enemies that TeamBattleClient reports as remote-controlled get no locally built
            // command.
            if (battler.battlerTeam == BattlerTeam.Enemy && !TeamBattleClient.IsRemoteControlled(battler))
            {
                // The action count starts from the enemy config, then passes through the wanbahua2
                // and legend_gaosu2 hooks in that order before OnNewBattleCommand is called.
                battler.actionTimersLeft = battler.enemyConfig.commandTimers;
                battler.actionTimersLeft = BuffUtil.wanbahua2(battler.actionTimersLeft, battler);
                battler.actionTimersLeft = BuffUtil.legend_gaosu2(battler.actionTimersLeft, battler);
                OnNewBattleCommand(battler, null);
            }
        }
        // Sorting after the enemy commands are added puts every entry into one descending speed
        // order. OrderByDescending is stable, so equal speeds keep their previous order.
        commandingBattlers = commandingBattlers.OrderByDescending(b => b.Item1.speed).ToList();
        foreach (var entry in commandingBattlers)
        {
            // A player's first command being Fangyu or Yanhu adds its buff now, before any action
            // runs. The yanhu buff is what GetTargetListByRangeCore checks for cover.
            if (entry.Item1.battlerTeam == BattlerTeam.Player && entry.Item2.Count > 0)
            {
                if (entry.Item2[0].originType == BattleCommanType.Fangyu)
                {
                    entry.Item1.AddBuff(BuffID.fangyu, 1);
                }
                else if (entry.Item2[0].originType == BattleCommanType.Yanhu)
                {
                    entry.Item1.AddBuff(BuffID.yanhu, 1);
                }
            }
        }
        HandleBattlerCommand();
    }

    /// <summary>
    /// Runs an action component and finishes the command at most once. The latched finish wrapper
    /// calls onDone, or starts OnFinishOneCommand when onDone is null. If Excute throws, finish is
    /// invoked here, and a later callback from the action hits the latch. A missing I_Action
    /// finishes straight away without any performance.
    /// </summary>
    private void ExecActionOrFinish(GameObject actionObj, BattleCommand bc, UnityAction onDone, string what)
    {
        // Set before the action runs so NoteRealHit can attach hits to this command.
        _executingCommand = bc;
        // Any exception from the event log is swallowed, so logging cannot stop the action.
        try
        {
            BattleEventLog.AddAct(bc);
        }
        catch
        {
        }
        I_Action action = actionObj != null ? actionObj.GetComponent<I_Action>() : null;
        if (action != null)
        {
            bool latched = false;
            UnityAction finish = () =>
            {
                if (latched)
                {
                    Debug.LogWarning("[Battle] 一条指令被重复收尾（动作脚本既抛了异常、演出协程又回调了一次）→ 忽略后一次");
                    return;
                }
                latched = true;
                if (onDone != null)
                {
                    onDone.Invoke();
                    return;
                }
                StartCoroutine(OnFinishOneCommand());
            };
            try
            {
                action.Excute(bc, finish);
            }
            catch (Exception e)
            {
                string who = bc != null && bc.user != null ? bc.user.battlerName : "?";
                Debug.LogError("[Battle] ★动作执行抛异常 → 收尾这条指令并让回合继续流转（原行为=整场卡死） act=" + action.GetType().Name + " who=" + who + " err=" + e.Message + "\n" + e.StackTrace);
                finish.Invoke();
            }
        }
        else
        {
            string id = bc != null ? (bc.itemInstance != null ? bc.itemInstance.id : bc.originId) : "?";
            Debug.LogWarning("[Battle] 动作对象缺失 → 跳过行动演出并直接结束这条指令（防止卡死）：" + what + " id=" + id + " go=" + (actionObj != null ? actionObj.name : "(null)") + "（该物品多半是热更注册的裸对象，给它配一个带 I_Action 的 prefab 就不会再走这条兜底）");
            if (onDone != null)
            {
                onDone.Invoke();
                return;
            }
            StartCoroutine(OnFinishOneCommand());
        }
    }

    /// <summary>
    /// Affix buffs of a human weapon (the item's affixId, the weapon's weaponAffixId) last only for
    /// this action; the returned finish callback removes the same ids added here, then calls onDone.
    /// </summary>
    internal static UnityAction AddAffixBuffsForAction(Battler user, ItemInstance itemInstance, ItemData itemData, UnityAction onDone)
    {
        string affixId = itemInstance.affixId;
        if (!string.IsNullOrEmpty(affixId))
        {
            // The item affix takes its intensity from affixStar, while the weapon affix is always
            // added at intensity 1.
            user.AddBuffWithIntensity(affixId, 1, itemInstance.affixStar);
        }
        string weaponAffix = itemData.weaponAffixId;
        if (!string.IsNullOrEmpty(weaponAffix))
        {
            user.AddBuffWithIntensity(weaponAffix, 1, 1);
        }
        // The closure removes the affix ids captured above, so changing the item during the action
        // does not change what is removed.
        return () =>
        {
            if (!string.IsNullOrEmpty(affixId))
            {
                user.RemoveBuff(affixId);
            }
            if (!string.IsNullOrEmpty(weaponAffix))
            {
                user.RemoveBuff(weaponAffix);
            }
            onDone();
        };
    }

    /// <summary>
    /// Runs one command. It resolves an action name for the broadcast, tells TeamBattleClient about
    /// the act and then branches on originType. Every branch except a successful escape starts
    /// OnFinishOneCommand, directly, from a message-panel callback or through ExecActionOrFinish,
    /// so the round keeps moving on bad input or unknown types.
    /// </summary>
    public void HandleActionPlayer(BattleCommand battleCommand)
    {
        // A null command or user is finished at once, so the round is not stuck on it.
        if (battleCommand == null || battleCommand.user == null)
        {
            Debug.LogWarning("[Battle] HandleActionPlayer 收到空指令/空使用者 → 直接收尾这条指令（不让流转停在这里）" + (battleCommand == null ? " (bc=null)" : " (user=null, id=" + battleCommand.originId + ")"));
            StartCoroutine(OnFinishOneCommand());
            return;
        }

        string actionName = "";
        // The act id prefers the item instance's id over originId. The action object is looked up
        // in item data first, then in skill configs.
        string actId = battleCommand.itemInstance != null ? battleCommand.itemInstance.id : battleCommand.originId;
        GameObject actionObj = null;
        if (!string.IsNullOrEmpty(actId) && DataUtil.itemDataDic.ContainsKey(actId))
        {
            actionObj = DataUtil.itemDataDic[actId].gameObject;
        }
        if (actionObj == null && battleCommand.skillInstance != null && DataUtil.skillConfigDic.ContainsKey(battleCommand.skillInstance.id))
        {
            actionObj = DataUtil.skillConfigDic[battleCommand.skillInstance.id].gameObject;
        }
        if (actionObj != null)
        {
            I_Action action = actionObj.GetComponent<I_Action>();
            actionName = action != null ? action.GetType().Name : actionObj.name;
            if (string.IsNullOrEmpty(actionName))
            {
                Debug.LogWarning("[TeamBattle] 主机广播 act：类名与对象名都取不到（actId=" + actId + " go=" + actionObj.name + "）→ 参战端只能按 id 解析特效");
            }
        }
        // Runs before the broadcast, so teammates receive originTimes after the ammo adjustment.
        ActionUtil.FixOriginTimesByAmmoNum(battleCommand);
        Debug.Log("[TeamBattle] 主机广播 act 动作对象 id=" + actId + " obj=" + actionName + " kind=" + battleCommand.originType + " 目标数=" + (battleCommand.targets != null ? battleCommand.targets.Count : 0));
        string kind = battleCommand.originType.ToString();
        // Commands that already have targets are broadcast at once. Targeted commands without
        // targets are deferred in TeamBattleClient, and NoteRealHit later reports the first hit.
        // Self-range commands are broadcast at once with no targets.
        bool needsTargets = battleCommand.originRange != AttackRange.Self;
        if (battleCommand.targets != null && battleCommand.targets.Count > 0)
        {
            TeamBattleClient.BroadcastAct(battleCommand.user, kind, actId ?? "", battleCommand.targets, battleCommand.originTimes, battleCommand.holeIndex, actionName, battleCommand.itemInstance);
        }
        else if (needsTargets)
        {
            TeamBattleClient.BeginDeferredPlayerAct(battleCommand.user, kind, actId ?? "", battleCommand.originTimes, battleCommand.holeIndex, actionName, battleCommand);
        }
        else
        {
            Debug.Log("[TeamBattle] act 直接广播（**天生无目标**，不进延后队列）：who=" + TeamBattleClient.WhoOf(battleCommand.user) + " kind=" + kind + " originRange=" + battleCommand.originRange + "（2026-10-05 修：防御这类原来每次白等 1.5 秒才补发）");
            TeamBattleClient.BroadcastAct(battleCommand.user, kind, actId ?? "", null, battleCommand.originTimes, battleCommand.holeIndex, actionName, battleCommand.itemInstance);
        }

        // Use counts drop before the type branches, so a command that later finishes early, such
        // as a broken tank weapon, still spends a use.
        if (battleCommand.originSkillForUseTime != null)
        {
            battleCommand.originSkillForUseTime.useTimesLeft--;
        }
        BuffUtil.affix_xietong(battleCommand);

        if (battleCommand.originType == BattleCommanType.HumanWeapon)
        {
            ItemData itemData;
            DataUtil.TryGetItemData(battleCommand.originId, out itemData);
            // A human weapon with no item data runs playerEmptyAction and adds no affix buffs.
            if (itemData == null)
            {
                ExecActionOrFinish(playerEmptyAction != null ? playerEmptyAction : null, battleCommand,
                    () => StartCoroutine(OnFinishOneCommand()),
                    "空手/缺配置 originId=" + battleCommand.originId);
                return;
            }
            ExecActionOrFinish(itemData.gameObject, battleCommand,
                AddAffixBuffsForAction(battleCommand.user, battleCommand.itemInstance, itemData, () => StartCoroutine(OnFinishOneCommand())), "人类武器");
            return;
        }

        if (battleCommand.originType == BattleCommanType.TankWeapon)
        {
            // Without tankStat the weapon does nothing and the command finishes below. A broken
            // part or zero ammo shows a message and finishes without acting.
            if (battleCommand.user.tankStat != null)
            {
                if (battleCommand.itemInstance.tankSituation == TankEquipSituation.Broken)
                {
                    BattleMsgPanel.GetInstance().Open(string.Format("{0}被破坏，无法使用！", StringUtil.GetNameById(battleCommand.itemInstance.id)), true,
                        () => StartCoroutine(OnFinishOneCommand()), false);
                    return;
                }
                // Only an ammoNum of exactly 0 blocks the weapon here.
                if (battleCommand.itemInstance.ammoNum == 0)
                {
                    BattleMsgPanel.GetInstance().Open(string.Format("{0}没有弹药，无法使用！", StringUtil.GetNameById(battleCommand.itemInstance.id)), true,
                        () => StartCoroutine(OnFinishOneCommand()), false);
                    return;
                }
                // The item affix is added before the config lookup, so the missing-config path
                // below removes it in its own finish callback.
                string affixId = battleCommand.itemInstance.affixId;
                if (!string.IsNullOrEmpty(affixId))
                {
                    battleCommand.user.AddBuffWithIntensity(affixId, 1, battleCommand.itemInstance.affixStar);
                }
                ItemData weaponData;
                if (!DataUtil.TryGetItemData(battleCommand.originId, out weaponData))
                {
                    ExecActionOrFinish(null, battleCommand, () =>
                    {
                        if (!string.IsNullOrEmpty(affixId))
                        {
                            battleCommand.user.RemoveBuff(affixId);
                        }
                        StartCoroutine(OnFinishOneCommand());
                    }, "战车武器(缺配置 originId=" + battleCommand.originId + ")");
                    return;
                }
                // A skill-driven shot runs the hunter_0002 hook, then spends one use of the skill.
                if (battleCommand.skillInstance != null)
                {
                    BuffUtil.hunter_0002(battleCommand);
                    battleCommand.skillInstance.useTimesLeft--;
                }
                string weaponAffix = weaponData.weaponAffixId;
                if (!string.IsNullOrEmpty(weaponAffix))
                {
                    battleCommand.user.AddBuffWithIntensity(weaponAffix, 1, 1);
                }
                // Both temporary affixes are removed before OnFinishOneCommand starts, so they
                // last only for this shot.
                ExecActionOrFinish(weaponData.gameObject, battleCommand, () =>
                {
                    if (!string.IsNullOrEmpty(affixId))
                    {
                        battleCommand.user.RemoveBuff(affixId);
                    }
                    if (!string.IsNullOrEmpty(weaponAffix))
                    {
                        battleCommand.user.RemoveBuff(weaponAffix);
                    }
                    StartCoroutine(OnFinishOneCommand());
                }, "战车武器");
                return;
            }
            StartCoroutine(OnFinishOneCommand());
            return;
        }

        if (battleCommand.originType == BattleCommanType.TankAmmo)
        {
            if (battleCommand.user.tankStat != null)
            {
                // Shells take their affix from the main gun in hole 0, not from the ammo item. A
                // missing or broken main gun blocks every shell.
                ItemInstance mainGun = battleCommand.user.tankStat.holes != null && battleCommand.user.tankStat.holes.Length != 0 ? battleCommand.user.tankStat.holes[0] : null;
                if (mainGun == null || mainGun.tankSituation == TankEquipSituation.Broken)
                {
                    BattleMsgPanel.GetInstance().Open("主炮破坏，不能使用炮弹！", true,
                        () => StartCoroutine(OnFinishOneCommand()), false);
                    return;
                }
                string affixId = mainGun.affixId;
                if (!string.IsNullOrEmpty(affixId))
                {
                    battleCommand.user.AddBuffWithIntensity(affixId, 1, mainGun.affixStar);
                }
                ItemData ammoData;
                if (!DataUtil.TryGetItemData(battleCommand.originId, out ammoData))
                {
                    ExecActionOrFinish(null, battleCommand, () =>
                    {
                        if (!string.IsNullOrEmpty(affixId))
                        {
                            battleCommand.user.RemoveBuff(affixId);
                        }
                        StartCoroutine(OnFinishOneCommand());
                    }, "战车弹药(缺配置 originId=" + battleCommand.originId + ")");
                    return;
                }
                string weaponAffix = ammoData.weaponAffixId;
                if (!string.IsNullOrEmpty(weaponAffix))
                {
                    battleCommand.user.AddBuffWithIntensity(weaponAffix, 1, 1);
                }
                // The shell is spent only after its config is found, so the missing-config path
                // does not consume ammo.
                ItemUtil.UseOne(battleCommand.user.tankStat.ammos, battleCommand.itemInstance);
                ExecActionOrFinish(ammoData.gameObject, battleCommand, () =>
                {
                    if (!string.IsNullOrEmpty(affixId))
                    {
                        battleCommand.user.RemoveBuff(affixId);
                    }
                    if (!string.IsNullOrEmpty(weaponAffix))
                    {
                        battleCommand.user.RemoveBuff(weaponAffix);
                    }
                    StartCoroutine(OnFinishOneCommand());
                }, "战车弹药");
                return;
            }
            // Without tankStat the command finishes without acting.
            StartCoroutine(OnFinishOneCommand());
            return;
        }

        if (battleCommand.originType == BattleCommanType.HumanItem)
        {
            // 同一回合里别人先用完了
            if (!battleCommand.CheckCanUse(true))
            {
                StartCoroutine(OnFinishOneCommand());
                return;
            }
            ItemData itemData;
            DataUtil.TryGetItemData(battleCommand.originId, out itemData);
            // When remoteSpOwner is set the item is taken from its items, otherwise from the local
            // save. The item is spent even when its item data is missing.
            ItemUtil.UseOne((battleCommand.user.remoteSpOwner ?? SaveManager.GetSavePlayer()).items, battleCommand.itemInstance);
            ExecActionOrFinish(itemData != null ? itemData.gameObject : null, battleCommand,
                () => StartCoroutine(OnFinishOneCommand()),
                "人类道具 originId=" + battleCommand.originId);
            return;
        }

        if (battleCommand.originType == BattleCommanType.HumanSkill)
        {
            SkillConfig skillConfig;
            DataUtil.TryGetSkillConfig(battleCommand.originId, out skillConfig);
            // Skills spend nothing here. A missing config ends in the missing-object path of
            // ExecActionOrFinish.
            ExecActionOrFinish(skillConfig != null ? skillConfig.gameObject : null, battleCommand,
                () => StartCoroutine(OnFinishOneCommand()),
                "人类技能 originId=" + battleCommand.originId);
            return;
        }

        // Fangyu and Yanhu only show a message, because their buffs were already added in
        // OnPlayerOkAllCommand.
        if (battleCommand.originType == BattleCommanType.Fangyu)
        {
            string text = string.Format("{0}在防御", battleCommand.user.battlerName);
            BattleMsgPanel.GetInstance().Open(text, true, () => StartCoroutine(OnFinishOneCommand()), false);
            return;
        }

        if (battleCommand.originType == BattleCommanType.Yanhu)
        {
            string text = string.Format("{0}在掩护", battleCommand.user.battlerName);
            BattleMsgPanel.GetInstance().Open(text, true, () => StartCoroutine(OnFinishOneCommand()), false);
            return;
        }

        if (battleCommand.originType == BattleCommanType.Idel)
        {
            string text = string.Format("{0} {1}", battleCommand.user.battlerName, battleCommand.bcText);
            BattleMsgPanel.GetInstance().Open(text, true, () => StartCoroutine(OnFinishOneCommand()), false);
            return;
        }

        // The escape roll happens after the first message closes. It succeeds when banEscape is
        // off and a random value is below GetRunawayRate, and the battle then ends alive and not
        // won. On failure, EscapeFail is broadcast and the command finishes after a second
        // message.
        if (battleCommand.originType == BattleCommanType.Escape)
        {
            string text = string.Format("{0}逃跑了...", battleCommand.user.battlerName);
            AudioSEManager.GetInstance().OnEscape();
            BattleMsgPanel.GetInstance().Open(text, true, () =>
            {
                float runawayRate = GetRunawayRate();
                if (!BattleParam.banEscape && UnityEngine.Random.Range(0f, 1f) < runawayRate)
                {
                    WaitCommon(0.1f, () => OnBattleEnd(true, false));
                    return;
                }
                TeamBattleClient.BroadcastAct(battleCommand.user, "EscapeFail", "", null, 1, 0, null);
                BattleMsgPanel.GetInstance().Open(string.Format("但{0}被怪物包围了！", battleCommand.user.battlerName), false,
                    () => StartCoroutine(OnFinishOneCommand()), false);
            }, false);
            return;
        }

        // Unknown command types finish at once; otherwise the round would never settle.
        Debug.LogWarning("[Battle] 没有对应执行分支的指令类型 originType=" + battleCommand.originType + " id=" + battleCommand.originId + " user=" + battleCommand.user.battlerName + " → 跳过演出直接收尾（否则整回合永不结算）");
        StartCoroutine(OnFinishOneCommand());
    }

    /// <summary>
    /// Starts at 1 and subtracts 0.1 for each enemy entry in commandingBattlers without the beituxi
    /// buff, e.g. three such enemies give 0.7. About ten of them bring it to roughly 0, where
    /// escape practically never succeeds. Only enemies that still hold a command entry count.
    /// </summary>
    private float GetRunawayRate()
    {
        float rate = 1f;
        foreach (var entry in commandingBattlers)
        {
            if (entry.Item1.battlerTeam == BattlerTeam.Enemy && entry.Item1.GetBuffNum(BuffID.beituxi) == null)
            {
                rate -= 0.1f;
            }
        }
        return rate;
    }

    /// <summary>
    /// Once settlement has started, the remaining commands are dropped and nothing more is
    /// dispatched. An empty queue ends the big turn through HandleBattlerCommandLastCoroutine.
    /// Otherwise HandleBattlerCommandCoroutine handles the next command.
    /// </summary>
    private void HandleBattlerCommand()
    {
        if (_settleStarted)
        {
            if (commandingBattlers.Count > 0)
            {
                Debug.Log("[Battle] 本场已在结算 → 丢掉本回合剩余 " + commandingBattlers.Count + " 条指令（不再派发、也不开新的出招窗）");
                commandingBattlers.Clear();
            }
            return;
        }
        if (commandingBattlers.Count == 0)
        {
            StartCoroutine(HandleBattlerCommandLastCoroutine());
            return;
        }
        StartCoroutine(HandleBattlerCommandCoroutine());
    }

    /// <summary>
    /// Reads and resets BigTurnEndClearFlag, so only the first caller after it is set sees true.
    /// </summary>
    internal static bool GetClearFlag()
    {
        bool wasSet = BigTurnEndClearFlag;
        BigTurnEndClearFlag = false;
        return wasSet;
    }

    /// <summary>
    /// After a 0.2 s pause it sets the clear flag, then runs buff checks, death checks and legend
    /// level-up, each inside the previous step's callback. onBigTurnEnd then receives the turn
    /// number and a callback that opens the next turn.
    /// </summary>
    private IEnumerator HandleBattlerCommandLastCoroutine()
    {
        yield return new WaitForSeconds(0.2f);
        BigTurnEndClearFlag = true;
        List<Battler> checkList = new List<Battler>();
        // A copy is passed, so changes to battlers during the buff pass do not alter the list
        // being checked.
        checkList.AddRange(battlers);
        HandleCheckBuff(checkList, () =>
        {
            GetInstance().CheckDeath(() =>
            {
                CheckLegendLevelUp(() =>
                {
                    onBigTurnEnd.Invoke(turnNum, () => OnBattleStartPlayerOperation());
                });
            });
        });
    }

    /// <summary>
    /// Applies a pending snapshot before the first command of a resumed battle. A positive pending
    /// turn replaces turnNum, and it is read before TryApplyPending runs.
    /// </summary>
    private void ApplyRestoreAtBattleStart()
    {
        if (!BattleSnapshotFeature.HasPending)
        {
            return;
        }
        int pendingTurn = BattleSnapshotFeature.PendingTurn;
        if (BattleSnapshotFeature.TryApplyPending(this))
        {
            if (pendingTurn > 0)
            {
                turnNum = pendingTurn;
            }
            BattleMsgPanel.GetInstance().Open("战斗继续！", true, () => { }, false);
            Debug.Log("[战斗快照] 续战：现场已在第一回合出招前贴回（回合=" + pendingTurn + "）");
        }
    }

    /// <summary>
    /// Passes this manager to BattleSnapshotFeature at the start of a turn.
    /// </summary>
    private void RecordSnapshotAtBattleStart()
    {
        BattleSnapshotFeature.NoteTurnStart(this);
    }

    /// <summary>
    /// Opens a new turn. After any snapshot restore, a battle past turn 0 with no own-side units
    /// tries to settle. Then turnNum is incremented, and viewer mode or a pending mate playback
    /// wait stops before the command window opens.
    /// </summary>
    private void OnBattleStartPlayerOperation()
    {
        ApplyRestoreAtBattleStart();
        if (turnNum > 0 && !_settleStarted)
        {
            int ownSide, enemySide;
            CountBattleSides(out ownSide, out enemySide);
            // Settlement is tried only when ownSide is 0 or less; if TrySettleBattle returns
            // false, the turn still opens.
            if (ownSide <= 0 && TrySettleBattle(ownSide, enemySide))
            {
                return;
            }
        }
        // Incremented before the viewer check, so the turn number in the viewer log is the new
        // one.
        turnNum++;
        if (ViewerMode)
        {
            Debug.Log("[Battle] 观众模式：本机不走大回合出招流程（点名/开窗/读秒都归服务端）turn=" + turnNum);
            return;
        }
        if (WaitMatePlaybackBeforeNextRound())
        {
            return;
        }
        OpenRoundCommandWindow();
    }
}
