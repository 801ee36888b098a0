/*
 * Runs the participant's side of a mirrored battle, plus the host's handling of commands the
 * participant uploads. Host frames queued by TeamBattleClient.HandlePush are replayed one at a
 * time by a coroutine on the BattleManager. Acts wait for their animation or for a time limit,
 * state frames overwrite local numbers with the host's, and end or the host's departure finishes
 * the battle. Commands chosen locally are uploaded rather than executed, and are tracked in
 * _uploaded until a new turn or a closed command window clears them. On the host, upload, cancel
 * and updown frames are matched back to real commands and passed to BattleManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 参战端（镜像主机的战斗）的入场、指令上传与回放队列；主机这边收参战端上传的指令。
/// 没有房间/没有入场提交时不镜像，按单人战开。
/// </summary>
public static class TeamBattleRemote
{
    /// <summary>主机 setup 里的敌人 id（以 | 分隔），参战端据此重建敌群。</summary>
    public static string EnemiesList = "";
    /// <summary>
    /// Set by TeamClient.EndInviteWait when entry is given up and cleared by BeginInviteWait. While
    /// set, ShouldMirrorEnter returns false.
    /// </summary>
    public static bool IsEntryCancelled;

    private static bool _subscribed;
    /// <summary>本机已上传给主机、主机尚未执行的指令</summary>
    internal static readonly List<BattleCommand> _uploaded = new List<BattleCommand>();
    /// <summary>主机发来、还没回放的事件（按到达顺序）</summary>
    private static readonly Queue<TeamFrame> _queue = new Queue<TeamFrame>();
    /// <summary>本机请主机上下车的单位与它的菜单回调：主机的 updown 回放后才调</summary>
    private static Battler _updownUnit;
    private static UnityAction _updownDone;

    public static void EnsureSubscribe()
    {
        if (_subscribed)
        {
            return;
        }
        _subscribed = true;
        // The upload list is cleared only on the first call; later calls return at once.
        _uploaded.Clear();
    }

    /// <summary>只有本场真的有入场提交（参战端、有队友、收到主机 setup）才镜像入场。</summary>
    public static bool ShouldMirrorEnter()
    {
        // All four conditions must hold. A setup from an earlier battle can't pass, because
        // ReportBattleEnding nulls RemoteSetupJson.
        return !IsEntryCancelled && !TeamBattleClient.IsHostMode && TeamBattleClient.HasRemoteMate
            && !string.IsNullOrEmpty(TeamBattleClient.RemoteSetupJson);
    }

    /// <summary>新的一场（或收尾）：丢掉上一场的事件与上传。</summary>
    internal static void BeginEntry()
    {
        // The pending updown unit stays set, but without a callback the updown replay no longer
        // reopens a menu.
        _queue.Clear();
        _uploaded.Clear();
        _updownDone = null;
    }

    internal static void Enqueue(TeamFrame f)
    {
        // A host drops these frames, so its own event stream never plays back to itself.
        if (!TeamBattleClient.IsHostMode)
        {
            _queue.Enqueue(f);
        }
    }

    public static void StartQueue(BattleManager bm)
    {
        Debug.Log("[TeamBattle] 参战端回放队列启动 room=" + TeamBattleClient.CurrentRoomId + " 待放=" + _queue.Count);
        bm.StartCoroutine(PlayQueue(bm));
    }

    /// <summary>按到达顺序回放主机的事件；行动演完（演不完的到时限）才放下一条，end 或主机走了收尾。</summary>
    private static IEnumerator PlayQueue(BattleManager bm)
    {
        while (true)
        {
            if (_queue.Count == 0)
            {
                // 主机离开或掉线：照 end 收尾（主机没赢也没全灭，没有主机的战果），本机回到地图
                if (TeamBattleClient.MateGoneAway)
                {
                    // A frame with on=false and on2=true: outside PVP this gives win=false and
                    // alive=true; in PVP it gives win=!false&&!true=false and alive=!false=true.
                    // In both cases the player survives with no win and no spoils.
                    End(bm, new TeamFrame { on2 = true });
                    yield break;
                }
                // With an empty queue the coroutine polls once per frame.
                yield return null;
                continue;
            }
            TeamFrame f = _queue.Dequeue();
            Battler unit = TeamBattleClient.FindUnit(f.unit);
            switch (f.type)
            {
                case "act":
                    bool done = false;
                    PlayAct(bm, f, unit, () => done = true);
                    // 演不完的行动（动作抛了异常）到主机的卡住时限就放过，后面的照放
                    for (float t = 0f; !done && t < BattleManager.TokenMismatchRescueSec; t += Time.deltaTime)
                    {
                        yield return null;
                    }
                    break;
                case "turnStart":
                    ApplyState(bm, f);
                    bm.turnNum = f.seq;
                    // A new turn starts with no uploaded commands, so every local unit can choose
                    // again.
                    _uploaded.Clear();
                    // 锁定窗：本机的单位一起出招（PVP 等主机点名 yourTurn）
                    if (!BattleRules.PvpMode)
                    {
                        OpenMyWindow(bm);
                    }
                    break;
                case "state":
                    ApplyState(bm, f);
                    break;
                case "cmdWindow":
                    // When the host closes the command window, uploads that were not executed are
                    // dropped and any pending updown callback is discarded.
                    if (f.kind == "cmdClose")
                    {
                        _uploaded.Clear();
                        _updownDone = null;
                        BattleMenuPanel.GetInstance().Hide();
                    }
                    break;
                case "buff":
                    // on means removal. Otherwise the buff is replaced as a whole with the host's
                    // values.
                    if (unit != null && f.on)
                    {
                        unit.battleBuffDic.Remove(f.id);
                    }
                    else if (unit != null)
                    {
                        unit.battleBuffDic[f.id] = new BuffInstance { id = f.id, turnLeft = f.num, intensity = f.num2, animId = f.text, remark = f.text2 };
                    }
                    break;
                case "heal":
                    if (unit != null && unit.actorStat != null)
                    {
                        // Only actors take the healed HP from this frame; enemy HP arrives with
                        // state frames.
                        unit.actorStat.hp = f.num;
                        BattleMenuPanel.GetInstance().RefreshBottom();
                    }
                    break;
                case "cost":
                    // A hole index outside the tank's holes, or a missing tank, gives null, and
                    // the frame is skipped.
                    ItemInstance hole = unit != null && unit.tankStat != null && f.hole >= 0 && f.hole < unit.tankStat.holes.Length ? unit.tankStat.holes[f.hole] : null;
                    // Ammo is updated only if the same item is still in that hole.
                    if (hole != null && hole.id == f.id)
                    {
                        hole.ammoNum = f.num;
                    }
                    break;
                case "updown":
                    // The tank is toggled only when its presence differs from the host's, so a
                    // repeated updown changes nothing.
                    if (unit != null && unit.actorStat != null && (unit.tankStat != null) != f.on)
                    {
                        // The tank comes from the owner's save: the remote save for the mate's
                        // units, or this end's save otherwise.
                        SavePlayer owner = unit.remoteSpOwner ?? SaveManager.GetSavePlayer();
                        unit.tankStat = f.on ? owner.GetTankStatById(unit.actorStat.tankId) : null;
                        unit.UpdateSprite();
                    }
                    if (unit != null && unit == _updownUnit && _updownDone != null)
                    {
                        // The callback is cleared before it is invoked, so it runs once even if
                        // another updown for the unit arrives.
                        UnityAction reopen = _updownDone;
                        _updownDone = null;
                        reopen();
                    }
                    break;
                case "shieldBroken":
                    if (unit != null)
                    {
                        unit.OnShieldBroken();
                    }
                    break;
                case "end":
                    // The state is applied before End, so the final HP and buffs are what
                    // settlement sees.
                    ApplyState(bm, f);
                    End(bm, f);
                    yield break;
            }
        }
    }

    /// <summary>主机的数字为准：HP、战车 SP、护盾与 buff；主机那边已退场的敌人这边也退场。</summary>
    private static void ApplyState(BattleManager bm, TeamFrame f)
    {
        // The loop walks a copy of the list, because battlers can be removed inside it.
        foreach (Battler b in bm.battlers.ToArray())
        {
            TeamUnitState state = f.units.Find(u => u.unit == TeamBattleClient.UnitRef(b));
            if (state == null)
            {
                // Enemies missing from the host's list are treated as gone and removed. Actors
                // missing from it are left as they are.
                if (b.battlerTeam == BattlerTeam.Enemy && b.actorStat == null)
                {
                    b.enemyHp = 0;
                    b.gameObject.SetActive(false);
                    bm.battlers.Remove(b);
                }
                continue;
            }
            if (b.actorStat != null)
            {
                b.actorStat.hp = state.hp;
                b.UpdateSprite();
            }
            else
            {
                b.enemyHp = state.hp;
                b.shield = state.shield;
                // An enemy with 0 HP is hidden but stays in the list.
                b.gameObject.SetActive(state.hp > 0);
            }
            if (b.tankStat != null && state.sp >= 0)
            {
                b.tankStat.sp = state.sp;
            }
            // Buffs are replaced entirely, so a local buff that the host lacks disappears.
            b.battleBuffDic.Clear();
            foreach (BuffInstance bi in state.buffs)
            {
                b.battleBuffDic[bi.id] = bi;
            }
        }
        BattleMenuPanel.GetInstance().RefreshBottom();
    }

    /// <summary>照主机的 act 演一遍：同一单位、同一指令、同样的目标。yourTurn 是主机点名本机的单位出招。</summary>
    private static void PlayAct(BattleManager bm, TeamFrame f, Battler user, UnityAction done)
    {
        // yourTurn draws no animation. It opens the menu only if the named unit is this end's,
        // then finishes at once.
        if (f.kind == "yourTurn")
        {
            if (TeamBattleClient.IsMyUnit(user))
            {
                BattleMenuPanel.GetInstance().Active(user);
            }
            done();
            return;
        }
        BattleMenuPanel.GetInstance().Hide();
        if (user == null)
        {
            done();
            return;
        }
        string msg = null;
        switch (f.kind)
        {
            case "Fangyu": msg = "{0}在防御"; break;
            case "Yanhu": msg = "{0}在掩护"; break;
            case "Escape": msg = "{0}逃跑了..."; break;
            case "EscapeFail": msg = "但{0}被怪物包围了！"; break;
        }
        if (msg != null)
        {
            // EscapeFail passes false where the others pass true, and done is called from the
            // panel's callback.
            BattleMsgPanel.GetInstance().Open(string.Format(msg, user.battlerName), f.kind != "EscapeFail", () => done(), false);
            return;
        }
        // If no matching command exists, a bare command with the id is played so that the
        // animation still runs.
        BattleCommand bc = FindCommand(user, f.kind, f.id, f.hole, null, f.text2) ?? new BattleCommand { user = user, originId = f.id ?? "" };
        // 本机单位的道具在主机那边用了，本机的包裹里也用掉
        if (bc.originType == BattleCommanType.HumanItem && TeamBattleClient.IsMyUnit(user))
        {
            ItemUtil.UseOne(SaveManager.GetSavePlayer().items, bc.itemInstance);
        }
        bc.targets = FindUnits(f.targets);
        // times is at least 1: a frame with 0 plays one round.
        bc.originTimes = Math.Max(1, f.times);
        GameObject actionObj = bm.playerEmptyAction;
        // The prefab is chosen by id: an item first, then a skill, and otherwise the empty player
        // action.
        if (!string.IsNullOrEmpty(f.id) && DataUtil.itemDataDic.TryGetValue(f.id, out ItemData itemData) && itemData != null)
        {
            actionObj = itemData.gameObject;
        }
        else if (!string.IsNullOrEmpty(f.id) && DataUtil.skillConfigDic.TryGetValue(f.id, out SkillConfig skillConfig) && skillConfig != null)
        {
            actionObj = skillConfig.gameObject;
        }
        bm.PlayMirrorAction(actionObj, bc, done);
    }

    private static void End(BattleManager bm, TeamFrame f)
    {
        // PVP 里主机的胜负对本机是反的：主机赢 = 本机全灭，主机全灭 = 本机赢
        bool win = BattleRules.PvpMode ? !f.on && !f.on2 : f.on;
        bool alive = BattleRules.PvpMode ? !f.on : f.on2;
        BattleParam.exp = f.num;
        BattleParam.gold = f.num2;
        BattleMenuPanel.GetInstance().Hide();
        Debug.Log("[TeamBattle] 主机结束战斗 win=" + win + " alive=" + alive + " exp=" + f.num + " gold=" + f.num2);
        // A win settles server drops before OnBattleEnd runs. A loss ends at once.
        if (win)
        {
            ServerBattleDropClient.SettleIntoBattleParam(true, false, () => bm.OnBattleEnd(alive, true));
            return;
        }
        bm.OnBattleEnd(alive, false);
    }

    private static List<Battler> FindUnits(List<string> refs)
    {
        List<Battler> list = new List<Battler>();
        // References that resolve to no battler are dropped, so the target list can be shorter
        // than the frame's.
        foreach (string r in refs)
        {
            Battler b = TeamBattleClient.FindUnit(r);
            if (b != null)
            {
                list.Add(b);
            }
        }
        return list;
    }

    /// <summary>按类型、物品/特技 id、孔位、特技与物品实例在单位自己的指令页里找回这条指令（带上它的物品与特技实例）。</summary>
    internal static BattleCommand FindCommand(Battler user, string kind, string id, int hole, string skillId, string instanceId)
    {
        // Enemies (no actorStat) and kinds that do not parse to a command type return null.
        if (user == null || user.actorStat == null || !Enum.TryParse(kind, out BattleCommanType type))
        {
            return null;
        }
        if (type == BattleCommanType.Escape)
        {
            // Escape always targets the user alone and is not looked up in the pages.
            return new BattleCommand { user = user, originType = type, originRange = AttackRange.Self, targets = new List<Battler> { user } };
        }
        List<BattleCommand> all = new List<BattleCommand>();
        // Pages 0 to 99 gather every command the unit has. Ammo commands are added only while the
        // unit is in its tank.
        all.AddRange(user.GetBattleCommandPageAtk(0, 99).Item1);
        all.AddRange(user.GetBattleCommandPageSkill(0, 99).Item1);
        if (user.tankStat != null)
        {
            all.AddRange(user.GetBattleCommandPageAmmo(0, 99).Item1);
        }
        all.AddRange(user.GetBattleCommandPageItem(0, 99).Item1);
        all.AddRange(user.GetBattleCommandPageOthers(0, 99).Item1);
        // The type and id must match, the hole must match only for TankWeapon, and the skill id is
        // compared only when one is given.
        Predicate<BattleCommand> same = c => c.originType == type && c.originId == (id ?? "")
            && (type != BattleCommanType.TankWeapon || c.holeIndex == hole)
            && (skillId == null || (c.skillInstance != null ? c.skillInstance.id : "") == skillId);
        // 同 id 的几件（两把手枪）按实例认；对面的副本没有这件的实例 id 时退回同 id 的第一件
        return all.Find(c => same(c) && !string.IsNullOrEmpty(instanceId) && c.itemInstance != null && c.itemInstance.instanceId == instanceId) ?? all.Find(same);
    }

    //---------------- 参战端：出招 ----------------
    /// <summary>锁定窗：给本机下一个还没上传指令的单位开菜单；都传了就收起。</summary>
    private static void OpenMyWindow(BattleManager bm)
    {
        Battler next = null;
        foreach (Battler b in bm.battlers)
        {
            // Units are skipped if they are not local, dead, hidden, already uploaded for, or
            // marked as not operable.
            if (!TeamBattleClient.IsMyUnit(b) || b.GetHp() <= 0 || !b.gameObject.activeInHierarchy || _uploaded.Exists(c => c.user == b)
                || (b.actorConfig != null && !b.actorConfig.canOperate))
            {
                continue;
            }
            // The lowest sort value wins, so menus open in sort order.
            if (next == null || b.sort < next.sort)
            {
                next = b;
            }
        }
        if (next != null)
        {
            BattleMenuPanel.GetInstance().Active(next);
        }
        else
        {
            BattleMenuPanel.GetInstance().Hide();
        }
    }

    /// <summary>参战端：本机单位的指令交给主机执行。</summary>
    internal static void Upload(BattleManager bm, Battler battler, BattleCommand bc)
    {
        // Each unit keeps at most one upload; choosing again replaces the earlier one.
        _uploaded.RemoveAll(c => c.user == battler);
        _uploaded.Add(bc);
        TeamBattleClient.Send(new TeamFrame
        {
            type = "upload", unit = TeamBattleClient.UnitRef(battler), kind = bc.originType.ToString(), id = bc.originId, hole = bc.holeIndex,
            text = bc.skillInstance != null ? bc.skillInstance.id : "", targets = TeamBattleClient.UnitRefs(bc.targets),
            text2 = bc.itemInstance != null ? bc.itemInstance.instanceId : null,
        });
        if (!BattleRules.PvpMode)
        {
            // Outside PVP the menu moves on to the next local unit, and hides once all have
            // uploaded.
            OpenMyWindow(bm);
        }
    }

    /// <summary>撤回本机已上传、主机还没执行的最后一条指令。</summary>
    public static bool TryCancelLastUpload(BattleManager bm, out Battler undone)
    {
        undone = null;
        if (_uploaded.Count == 0)
        {
            return false;
        }
        // Undo is last-in first-out: repeated calls withdraw uploads from newest to oldest.
        BattleCommand last = _uploaded[_uploaded.Count - 1];
        _uploaded.RemoveAt(_uploaded.Count - 1);
        undone = last.user;
        TeamBattleClient.Send(new TeamFrame { type = "cancel", unit = TeamBattleClient.UnitRef(undone) });
        return undone != null;
    }

    /// <summary>参战端：上下车交给主机（镜像跟着主机的 updown 走，回放了主机的 updown 才回调重开菜单）。</summary>
    internal static bool UpdownToHost(Battler battler, UnityAction onfinish)
    {
        // Only a mirroring participant hands updown to the host; false tells the caller to handle
        // it locally.
        if (!TeamBattleClient.RemoteSyncMode || TeamBattleClient.IsHostMode)
        {
            return false;
        }
        TeamBattleClient.Send(new TeamFrame { type = "updown", unit = TeamBattleClient.UnitRef(battler) });
        _updownUnit = battler;
        // The callback waits for the host's updown replay in PlayQueue, or is discarded by
        // cmdClose or BeginEntry.
        _updownDone = onfinish;
        return true;
    }

    //---------------- 主机：收参战端的指令 ----------------
    internal static void OnUpload(TeamFrame f)
    {
        BattleManager bm = BattleManager.GetInstance();
        Battler user = TeamBattleClient.FindUnit(f.unit);
        // The host accepts uploads only for units built from the mate's save.
        if (bm == null || !TeamBattleClient.IsHostMode || !TeamBattleClient.IsRemoteControlled(user))
        {
            return;
        }
        // Here text carries the skill instance id and text2 the item instanceId, so the exact copy
        // can be matched.
        BattleCommand bc = FindCommand(user, f.kind, f.id, f.hole, f.text, f.text2);
        if (bc == null)
        {
            Debug.LogWarning("[TeamBattle] 队友上传的指令对不上 " + TeamBattleClient.WhoOf(user) + " " + f.kind + " " + f.id + " → 忽略（超时自动出招）");
            return;
        }
        bc.targets = FindUnits(f.targets);
        bm.OnRemoteCommand(user, bc);
    }

    /// <summary>updown：主机发来的进回放队列；参战端发来的是请主机给他的单位上下车（主机上下车后照常广播 updown）。</summary>
    internal static void OnUpdown(TeamFrame f)
    {
        // Enqueue keeps the frame only on a participant. On the host the frame acts as a request,
        // handled below.
        Enqueue(f);
        Battler user = TeamBattleClient.FindUnit(f.unit);
        if (BattleManager.GetInstance() != null && TeamBattleClient.IsHostMode && TeamBattleClient.IsRemoteControlled(user))
        {
            user.OnChangeUpdown(() => { });
        }
    }

    internal static void OnCancel(TeamFrame f)
    {
        BattleManager bm = BattleManager.GetInstance();
        Battler user = TeamBattleClient.FindUnit(f.unit);
        // Cancels are honoured only on the host, and only for remote-controlled units.
        if (bm != null && TeamBattleClient.IsHostMode && TeamBattleClient.IsRemoteControlled(user))
        {
            bm.OnRemoteCancel(user);
        }
    }
}
