/*
 * Runs a turn-based battle on one MonoBehaviour. It builds units from the local save, from remote
 * team snapshots and from enemy id lists, and all of them go into the shared battlers list. A
 * command phase names units one at a time until each living commandable unit has an entry in
 * commandingBattlers. The queue is then run head first, each command through a coroutine that ends
 * in OnFinishOneCommand. Damage, death, end-of-turn buff ticks and settlement are chained through
 * UnityAction callbacks, so each step must call its continuation. Update is polled every frame and
 * acts as a watchdog for idle timeouts, stuck commands, stalled settlement and slow teammate
 * playback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

// 战斗流程的核心：单位表、指令阶段、回合执行、伤害结算、回合末结算与胜负、计时器。
public partial class BattleManager : MonoBehaviour
{
    private static BattleManager instance;

    /// <summary>
    /// Local position given to the EnemyGroup child only when EnemyGroupTransform has to create it;
    /// an existing child keeps its own position.
    /// </summary>
    public Vector3 enemyGroupPos = new Vector3(-3f, 0f, 0f);

    /// <summary>场上全部单位（我方、远程队友、敌方）；阵亡的敌人在回合末移出。</summary>
    internal List<Battler> battlers = new List<Battler>();

    /// <summary>本回合的指令队列：每个单位一项，按速度排序后从头执行。</summary>
    internal List<(Battler battler, List<BattleCommand> commands)> commandingBattlers = new List<(Battler battler, List<BattleCommand> commands)>();

    /// <summary>
    /// Ids of defeated enemies whose config is a boss; OnBattlerDie adds each id at most once.
    /// </summary>
    internal List<string> beKilledWantedList = new List<string>();

    /// <summary>
    /// Count of enemies per id that were built or summoned. Its keys make up the "appeared"
    /// message, one name per distinct id.
    /// </summary>
    internal Dictionary<string, int> enemyNameDic = new Dictionary<string, int>();

    /// <summary>
    /// Receives every defeated non-actor enemy from OnBattlerDie; Arm sets which enemies it tracks.
    /// </summary>
    internal HippoRageWave hippoRageWave = new HippoRageWave();

    /// <summary>大回合结束时的钩子（回合数, 继续）；剧情战可换成自己的。</summary>
    internal UnityAction<int, UnityAction> onBigTurnEnd = (turn, next) => next();

    internal static bool BigTurnEndClearFlag;

    /// <summary>
    /// Sequence number of the last command whose finish was handled. While it differs from
    /// _flowCmdSeq, a command is open. For example, seq 5 starting with closed=4 is open; after
    /// OnFinishOneCommand, closed=5 and later finish calls are ignored.
    /// </summary>
    private int _flowCmdClosedSeq;

    /// <summary>
    /// -999 marks "not waiting". Update only checks the playback timeout while this is above zero,
    /// and it uses unscaled time so timeScale changes do not stretch the wait.
    /// </summary>
    private float _matePlaybackWaitFrom = -999f;

    /// <summary>
    /// -1 means no pick is stored. It is paired with _pickDecidedGroup and consumed by
    /// ConsumeDecidedEnemyPick.
    /// </summary>
    private static int _pickDecidedCount = -1;

    /// <summary>
    /// Static, so entries outlive a single manager; InitBattlerPlayer clears it when a battle
    /// starts.
    /// </summary>
    private static readonly Dictionary<string, BattleCommand> _lastAtkBC = new Dictionary<string, BattleCommand>();

    /// <summary>
    /// Links each enemy command to the action object picked when the command was built;
    /// HandleActionEnemy takes the entry out when the command runs.
    /// </summary>
    private readonly Dictionary<BattleCommand, GameObject> _enemyActionObj = new Dictionary<BattleCommand, GameObject>();

    /// <summary>
    /// Counts idle timeouts of remote-controlled units; reaching IdleTakeoverStreak switches on
    /// _autoRestRemote.
    /// </summary>
    private int _idleStreak;

    /// <summary>
    /// While true, AdvanceCommandPhase auto-confirms remote units instead of waiting for the
    /// teammate.
    /// </summary>
    private bool _autoRestRemote;

    /// <summary>
    /// Makes the server run registration in BeginCommandPhase happen only on the first command
    /// phase of this manager.
    /// </summary>
    private bool _serverRunEnsured;

    /// <summary>
    /// Outcome kept by TrySettleBattle so that Update's settle timeout can end the battle with the
    /// same result.
    /// </summary>
    private bool _settleWin;

    private void OnDestroy()
    {
        // Clears the static reference only when it still points at this object, so destroying a
        // stale manager leaves a newer one registered.
        if (instance == this)
        {
            instance = null;
        }
    }

    //===================================单位===================================
    /// <summary>按存档建我方单位（剧情单挑只建指定角色），最多 4 人，竖排在右侧。</summary>
    private void InitBattlerPlayer()
    {
        // Resets all per-battle tables, including the static _lastAtkBC and the event log, before
        // units are rebuilt.
        battlers.Clear();
        commandingBattlers.Clear();
        enemyNameDic.Clear();
        _lastAtkBC.Clear();
        _enemyActionObj.Clear();
        BattleEventLog.Clear();
        SavePlayer sp = SaveManager.GetSavePlayer();
        List<ActorStat> actors = new List<ActorStat>();
        foreach (ActorStat a in sp.actors)
        {
            if (a == null)
            {
                continue;
            }
            // With a solo story actor set, only that actor is kept; all others are skipped before
            // they count toward the cap.
            if (!string.IsNullOrEmpty(BattleParam.storySoloActorId) && a.id != BattleParam.storySoloActorId)
            {
                continue;
            }
            actors.Add(a);
            // Null entries are skipped and do not count. For example, [A, null, B, C, D, E] yields
            // A, B, C and D.
            if (actors.Count >= 4)
            {
                break;
            }
        }
        // Records how many player units were actually built, which may be fewer than four.
        playerInitCount = actors.Count;
        for (int i = 0; i < actors.Count; i++)
        {
            // Index i sets both the start position and the sort order passed to InitForPlayer, so
            // command order follows save order.
            Battler b = NewBattlerObject(actors[i].id, battlerParent.transform, GetPlayerInitPos(i));
            b.battlerTeam = BattlerTeam.Player;
            b.InitForPlayer(actors[i], i);
            // Only units with a tankStat get the battle-start tank setup from the same actor data.
            if (b.tankStat != null)
            {
                b.tankStat.InitOnBattleStart(actors[i]);
            }
            battlers.Add(b);
        }
    }

    private static Battler NewBattlerObject(string name, Transform parent, Vector3 localPos)
    {
        // Builds a bare object with SpriteRenderer, AudioSource and Battler. SetParent with
        // worldPositionStays false makes localPos relative to the parent.
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.transform.localPosition = localPos;
        obj.AddComponent<SpriteRenderer>();
        obj.AddComponent<AudioSource>();
        return obj.AddComponent<Battler>();
    }

    /// <summary>
    /// 把一份整队快照（对方存档的 json）建成单位，站在远程列。返回是否至少建出一个单位。
    /// </summary>
    private bool InjectRemoteTeam(string teamJson, long accountId, BattlerTeam side)
    {
        if (string.IsNullOrEmpty(teamJson))
        {
            return false;
        }
        // 快照由 CloudSaveManager.SerializeTeamSnapshot 打出（含装备等非公开字段），按存档的读法还原
        SavePlayer remoteSp = HunterNet.CloudSaveManager.DeserializeSave(teamJson);
        // Returns false for an unreadable snapshot or one with no actors, so the caller can tell
        // that nothing was built.
        if (remoteSp == null || remoteSp.actors == null || remoteSp.actors.Count == 0)
        {
            return false;
        }
        // The player side stands at +RemoteColumnX and the other side is mirrored to the negative
        // x.
        float x = side == BattlerTeam.Player ? RemoteColumnX : -RemoteColumnX;
        // Sort values continue after the units already listed. With two local players, remote
        // units get sort 2, 3 and so on, and are named after them.
        int sort = battlers.Count;
        for (int i = 0; i < remoteSp.actors.Count && i < 4; i++)
        {
            ActorStat a = remoteSp.actors[i];
            // Units stack downward from y=2.5 in steps of RemoteUnitGap, up to four rows.
            Battler b = NewBattlerObject(a.id, battlerParent.transform, new Vector3(x, 2.5f - i * RemoteUnitGap, 0f));
            b.battlerTeam = side;
            b.InitForRemotePlayer(a, sort + i, remoteSp);
            battlers.Add(b);
        }
        Debug.Log("[TeamBattle] 注入整队 acc=" + accountId + " 方=" + side + " 人数=" + Math.Min(4, remoteSp.actors.Count));
        return true;
    }

    private Transform EnemyGroupTransform()
    {
        // Reuses an existing EnemyGroup child so that repeated rebuilds share one parent.
        Transform t = battlerParent.transform.Find("EnemyGroup");
        if (t == null)
        {
            GameObject g = new GameObject("EnemyGroup");
            g.transform.SetParent(battlerParent.transform, false);
            g.transform.localPosition = enemyGroupPos;
            t = g.transform;
        }
        return t;
    }

    /// <summary>参战端：按主机给的敌人 id 表（| 分隔）重建敌方，建好先不显示，由镜像入场逐个出现。</summary>
    private void RebuildEnemies(string enemiesList, bool hideUntilAppear)
    {
        // Removes only enemy-side units without an actorStat; enemy-side units built from actor
        // data stay. ToList copies the matches so the list can be changed inside the loop.
        foreach (Battler old in battlers.Where(b => b.battlerTeam == BattlerTeam.Enemy && b.actorStat == null).ToList())
        {
            battlers.Remove(old);
            Destroy(old.gameObject);
        }
        enemyNameDic.Clear();
        if (string.IsNullOrEmpty(enemiesList))
        {
            return;
        }
        Transform group = EnemyGroupTransform();
        // Empty segments are skipped but still advance i, so positions and battleSeq keep the gap.
        // For "a||b", b stands at EnemyPos(2) with battleSeq 2.
        string[] ids = enemiesList.Split('|');
        for (int i = 0; i < ids.Length; i++)
        {
            if (string.IsNullOrEmpty(ids[i]))
            {
                continue;
            }
            Battler b = NewBattlerObject(ids[i], group, RuntimeEnemyGroup.EnemyPos(i));
            b.id = ids[i];
            b.battleSeq = i;
            b.battlerTeam = BattlerTeam.Enemy;
            b.InitForEnemy();
            // Hidden units stay inactive until MirrorEnemyAppearCoroutine or
            // EnsureAllMirrorEnemiesAppeared turns them on.
            b.gameObject.SetActive(!hideUntilAppear);
            battlers.Add(b);
            enemyNameDic[b.id] = enemyNameDic.TryGetValue(b.id, out int n) ? n + 1 : 1;
        }
    }

    private void StartMirrorEnemyAppear()
    {
        // Restarting stops any running appearance, so only one coroutine reveals enemies at a
        // time.
        if (_mirrorAppearCo != null)
        {
            StopCoroutine(_mirrorAppearCo);
        }
        _mirrorAppearCo = StartCoroutine(MirrorEnemyAppearCoroutine());
    }

    private IEnumerator MirrorEnemyAppearCoroutine()
    {
        // Collects only hidden enemies that still have HP; units already shown or at zero HP are
        // left alone.
        List<Battler> pending = battlers.Where(b => b.battlerTeam == BattlerTeam.Enemy && !b.gameObject.activeSelf && b.GetHp() > 0).ToList();
        // 间隔按只数压缩，总错开时间不超过 MirrorAppearMaxStaggerSec
        float step = pending.Count > 0 ? Mathf.Min(MirrorEnemyAppearStepSec, MirrorAppearMaxStaggerSec / pending.Count) : 0f;
        foreach (Battler b in pending)
        {
            // Unity's null check skips units destroyed while the coroutine was waiting; the wait
            // still happens for them.
            if (b != null)
            {
                b.gameObject.SetActive(true);
                AudioSEManager.GetInstance().OnEnemyShow();
            }
            // The wait also runs after the last enemy, so the appearance message comes one step
            // later.
            yield return new WaitForSeconds(step);
        }
        string names = string.Join("、", enemyNameDic.Keys.Select(id => StringUtil.GetNameById(id)));
        if (!string.IsNullOrEmpty(names))
        {
            BattleMsgPanel.GetInstance().OpenAuto(names + "出现了！", true, () => { }, MirrorAppearMsgSec, false);
        }
        // Clearing the handle tells StartMirrorEnemyAppear and EnsureAllMirrorEnemiesAppeared that
        // nothing is running.
        _mirrorAppearCo = null;
    }

    private void EnsureAllMirrorEnemiesAppeared(string reason)
    {
        if (_mirrorAppearCo != null)
        {
            // Stops the staggered reveal and turns on every remaining living hidden enemy at once,
            // without the sound or message.
            StopCoroutine(_mirrorAppearCo);
            _mirrorAppearCo = null;
        }
        int shown = 0;
        foreach (Battler b in battlers)
        {
            if (b.battlerTeam == BattlerTeam.Enemy && !b.gameObject.activeSelf && b.GetHp() > 0)
            {
                b.gameObject.SetActive(true);
                shown++;
            }
        }
        Debug.Log("[TeamBattle] 镜像敌人全部显示（" + reason + "）补显 " + shown + " 只");
    }

    /// <summary>本场敌人 id 与名字（各以 | 分隔，按单位顺序）。</summary>
    internal (string, string) BuildEnemiesInfo()
    {
        // Uses the same filter as RebuildEnemies, so the id and name strings line up index by
        // index in battlers order.
        List<Battler> enemies = battlers.Where(b => b.battlerTeam == BattlerTeam.Enemy && b.actorStat == null).ToList();
        return (string.Join("|", enemies.Select(b => b.id)), string.Join("|", enemies.Select(b => b.battlerName)));
    }

    /// <summary>
    /// 向服务端开局时（建敌群之前）就定下上场只数并给出敌人 id/名字，建敌群时按同一只数，
    /// 上报服务端的敌人与实际上场的一致。
    /// </summary>
    internal static (string, string) BuildTentativeEnemiesInfo()
    {
        GameObject prefab = BattleParam.enemyGroupPrefab;
        if (prefab == null)
        {
            // Without a group prefab, two empty strings are returned and no pick is stored.
            return ("", "");
        }
        // The rolled count is stored for ConsumeDecidedEnemyPick, so the group is later built with
        // the same number that was reported here.
        int count = RollEnemyCount(prefab);
        _pickDecidedGroup = prefab;
        _pickDecidedCount = count;
        List<string> ids = new List<string>();
        // Takes the first count children in order. Children without a Battler add no id but still
        // use up an index, so fewer ids than count can come back.
        for (int i = 0; i < count && i < prefab.transform.childCount; i++)
        {
            Battler b = prefab.transform.GetChild(i).GetComponent<Battler>();
            if (b != null)
            {
                ids.Add(b.id);
            }
        }
        return (string.Join("|", ids), string.Join("|", ids.Select(id => StringUtil.GetNameById(id))));
    }

    /// <summary>敌群的上场只数：随机敌群按队伍人数掷，其余为全部非召唤怪。</summary>
    private static int RollEnemyCount(GameObject group)
    {
        EnemyGroupConfig config = group.GetComponent<EnemyGroupConfig>();
        int nonSummon = 0;
        for (int i = 0; i < group.transform.childCount; i++)
        {
            Battler b = group.transform.GetChild(i).GetComponent<Battler>();
            if (b != null && !b.isSummon)
            {
                nonSummon++;
            }
        }
        // A non-random group always sends all of its non-summon children.
        if (config == null || !config.isRandom)
        {
            return nonSummon;
        }
        int n = 0;
        // With a single child the roll is skipped, n stays 0, and the result becomes 1.
        if (group.transform.childCount > 1)
        {
            // The rate grows with the saved party size. For 3 actors it is 0.6, and each
            // non-summon child is kept on its own 60% roll; from 7 actors up the rate is at least
            // 1.0 and every child is kept.
            float rate = SaveManager.GetSavePlayer().actors.Count * 0.1f + 0.3f;
            for (int j = 0; j < group.transform.childCount; j++)
            {
                Battler b = group.transform.GetChild(j).GetComponent<Battler>();
                if (b != null && !b.isSummon && UnityEngine.Random.Range(0f, 1f) < rate)
                {
                    n++;
                }
            }
        }
        // At least one enemy always goes in, even when every roll fails.
        return Math.Max(1, n);
    }

    /// <summary>取走开局时为这个敌群定下的只数（只用一次）；没有定过返回 -1。</summary>
    private static int ConsumeDecidedEnemyPick(GameObject prefab)
    {
        // The stored pick applies only to the same prefab. Both fields are cleared either way, so
        // a mismatch also throws the pick away.
        int n = prefab != null && _pickDecidedGroup == prefab ? _pickDecidedCount : -1;
        _pickDecidedGroup = null;
        _pickDecidedCount = -1;
        return n;
    }

    /// <summary>召唤/复活一只（已阵亡的）敌人：满血重新上场。</summary>
    internal void HandleSummon(Battler summon)
    {
        if (summon == null)
        {
            return;
        }
        summon.gameObject.SetActive(true);
        // Activated first, then reinitialized as an enemy and forced onto the enemy team.
        summon.InitForEnemy(true);
        summon.battlerTeam = BattlerTeam.Enemy;
        // A revived unit that is still listed is not added twice.
        if (!battlers.Contains(summon))
        {
            battlers.Add(summon);
        }
        enemyNameDic[summon.id] = enemyNameDic.TryGetValue(summon.id, out int n) ? n + 1 : 1;
        BattleMsgPanel.GetInstance().Open(string.Format("{0}出现了！", summon.GetBattlerName()), false, () => { });
    }

    internal Battler GetRandomEnemySingle(Battler user)
    {
        // Candidates come from the single-enemy range of this user after FilterTargets; null when
        // nothing is left.
        List<Battler> list = BattleCommand.FilterTargets(GetTargetListByRangeCore(user, AttackRange.SingleEnemy));
        if (list.Count == 0)
        {
            return null;
        }
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    private static bool IsAlive(Battler b)
    {
        // activeInHierarchy makes hidden (not yet shown) and deactivated (defeated) enemies count
        // as not alive, whatever their HP.
        return b != null && b.gameObject.activeInHierarchy && b.GetHp() > 0;
    }

    //===================================指令阶段===================================
    private bool LockstepWindow
    {
        // Lockstep applies only with a remote teammate outside PVP. It controls whether counts are
        // broadcast and whether "yourTurn" is sent.
        get { return TeamBattleClient.HasRemoteMate && !BattleRules.PvpMode; }
    }

    /// <summary>队友连续超时后，本阶段余下的队友单位都由本机代为出招。</summary>
    private bool AutoRestRemotePhase
    {
        get { return _autoRestRemote; }
    }

    private void BeginCommandPhase()
    {
        // Each phase starts with an empty queue and empty action map, so commands from the
        // previous round cannot carry over.
        commandingBattlers.Clear();
        _enemyActionObj.Clear();
        _phaseRemoteTurn = false;
        _cmdMineDone = 0;
        _cmdMateDone = 0;
        RefreshCommandCounts(false);
        // 记下本场见过活着的双方（之后一方数到 0 才算全灭）
        CountBattleSides(out int _, out int _);
        BattleMenuPanel.GetInstance().RefreshBottom();
        // The server run is registered once, with the group prefab name (or empty) and the current
        // enemy ids.
        if (!_serverRunEnsured)
        {
            _serverRunEnsured = true;
            ServerBattleDropClient.EnsureRun(BattleParam.enemyGroupPrefab != null ? BattleParam.enemyGroupPrefab.name : "", BuildEnemiesInfo().Item1);
        }
    }

    private void EndCommandPhase()
    {
        // Also called by TrySettleBattle, so settlement stops the idle timer and hides the menu.
        StopIdleTimer();
        BattleMenuPanel panel = BattleMenuPanel.GetInstance();
        if (panel != null)
        {
            panel.Hide();
        }
        _phaseRemoteTurn = false;
    }

    /// <summary>下一个要出招的我方单位（活着、还没有指令，按站位顺序）；都有了返回 null。</summary>
    private Battler NextCommandBattler()
    {
        // Picks the eligible unit with the lowest sort: player or remote-controlled, alive, not
        // yet queued. For sorts 2, 0 and 1 with 0 already queued, unit 1 comes next.
        Battler next = null;
        foreach (Battler b in battlers)
        {
            // PVP 的对手单位在敌方，也由对方下达指令
            if ((b.battlerTeam != BattlerTeam.Player && !TeamBattleClient.IsRemoteControlled(b)) || !IsAlive(b) || commandingBattlers.Any(e => e.battler == b))
            {
                continue;
            }
            if (next == null || b.sort < next.sort)
            {
                next = b;
            }
        }
        return next;
    }

    /// <summary>点名下一个单位；全员指令齐了就开打。</summary>
    private void AdvanceCommandPhase()
    {
        Battler next = NextCommandBattler();
        if (next == null)
        {
            // With no one left, the phase closes and execution starts.
            EndCommandPhase();
            OnPlayerOkAllCommand();
            return;
        }
        // A remote unit waits for its teammate while the idle timer runs; outside lockstep it is
        // told directly that its turn has come.
        if (TeamBattleClient.IsRemoteControlled(next))
        {
            if (AutoRestRemotePhase)
            {
                AutoConfirm(next);
                return;
            }
            _phaseRemoteTurn = true;
            if (!LockstepWindow)
            {
                TeamBattleClient.BroadcastAct(next, "yourTurn");
            }
            StartIdleTimer(next);
            return;
        }
        // 自动吃药（dog_0003）：HP 低时按特技概率自己用回复道具
        BattleCommand medicine = next.GetAnshichuyaoBC();
        // An automatic medicine command skips the menu; OnNewBattleCommand records it and calls
        // back into this method for the next unit.
        if (medicine != null)
        {
            OnNewBattleCommand(next, medicine);
            return;
        }
        // 不能操作的队员（如随行的动物）自动出招
        if (next.actorConfig != null && !next.actorConfig.canOperate)
        {
            AutoConfirm(next);
            return;
        }
        // A local operable unit gets the menu and an idle timer that auto-confirms on timeout.
        BattleMenuPanel.GetInstance().Active(next);
        StartIdleTimer(next);
    }

    /// <summary>
    /// 一个单位下达指令。敌人传 null：按本回合行动次数替它选招式与目标；
    /// 我方单位：记下（重选则替换），然后点名下一个，全员齐了开打。
    /// </summary>
    internal void OnNewBattleCommand(Battler battler, BattleCommand bc)
    {
        if (battler == null)
        {
            return;
        }
        // A null command is only for enemies: one queue entry is added for a living enemy and the
        // phase is not advanced. Dead or non-enemy units are ignored.
        if (bc == null)
        {
            if (battler.battlerTeam == BattlerTeam.Enemy && IsAlive(battler))
            {
                commandingBattlers.Add((battler, NewEnemyCommands(battler)));
            }
            return;
        }
        // 参战端：指令交给主机执行
        if (TeamBattleClient.RemoteSyncMode && !TeamBattleClient.IsHostMode)
        {
            StopIdleTimer();
            TeamBattleRemote.Upload(this, battler, bc);
            return;
        }
        // Re-selecting replaces the unit's entry, so each commanding unit has exactly one entry.
        int index = commandingBattlers.FindIndex(e => e.battler == battler);
        if (index >= 0)
        {
            commandingBattlers[index] = (battler, new List<BattleCommand> { bc });
        }
        else
        {
            commandingBattlers.Add((battler, new List<BattleCommand> { bc }));
        }
        StopIdleTimer();
        RefreshCommandCounts(true);
        BattleMenuPanel.GetInstance().RefreshBottom();
        // Advancing here chains units one after another. Auto-confirmed units pass through this
        // method again, so a run of them completes in one call stack.
        AdvanceCommandPhase();
    }

    private List<BattleCommand> NewEnemyCommands(Battler enemy)
    {
        List<BattleCommand> list = new List<BattleCommand>();
        // At least one action even when actionTimersLeft is zero or negative. With 3, up to three
        // commands are built.
        int times = Math.Max(1, enemy.actionTimersLeft);
        for (int i = 0; i < times; i++)
        {
            // 睡着 / 被偷袭没察觉的怪这回合不动
            if (enemy.GetBuffNum(BuffID.sleep) != null || enemy.GetBuffNum(BuffID.beituxi) != null)
            {
                list.Add(new BattleCommand
                {
                    user = enemy,
                    originType = BattleCommanType.Idel,
                    originRange = AttackRange.Self,
                    bcText = enemy.GetBuffNum(BuffID.sleep) != null ? "正在睡觉" : "还没有察觉",
                });
                // break: a sleeping or unaware enemy gets a single idle command however many
                // actions it has.
                break;
            }
            GameObject act = PickEnemyAction(enemy);
            // 目标留空：出手时按范围选（GetTargetListByRangeCore），那时本回合的防御/掩护 buff 已经挂上
            BattleCommand bc = new BattleCommand
            {
                user = enemy,
                originType = BattleCommanType.Human,
                originRange = AttackRange.SingleEnemy,
                originDistanceType = WeaponDestanceType.Far,
                originId = act.name,
            };
            // Keyed by the command object itself, so two commands of the same enemy keep separate
            // actions.
            _enemyActionObj[bc] = act;
            list.Add(bc);
        }
        return list;
    }

    /// <summary>敌人配置上（本身或子物体）挂着 I_Action 的是它的招式，随机用一个；没有就用默认攻击。</summary>
    private GameObject PickEnemyAction(Battler enemy)
    {
        // Looks at the config object and its direct children only; deeper descendants are not
        // searched.
        List<GameObject> acts = new List<GameObject>();
        if (enemy.enemyConfig != null)
        {
            if (enemy.enemyConfig.GetComponent<I_Action>() != null)
            {
                acts.Add(enemy.enemyConfig.gameObject);
            }
            foreach (Transform t in enemy.enemyConfig.transform)
            {
                if (t.GetComponent<I_Action>() != null)
                {
                    acts.Add(t.gameObject);
                }
            }
        }
        if (acts.Count == 0)
        {
            // Enemies with no action objects share the default attack list.
            acts = DefaultEnemyActions();
        }
        // The chosen index is stored on the enemy as well as used for this pick.
        enemy.lastActionCommanIndex = UnityEngine.Random.Range(0, acts.Count);
        return acts[enemy.lastActionCommanIndex];
    }

    private static List<GameObject> DefaultEnemyActions()
    {
        // The shared default object is created lazily, kept across scene loads, and remade if
        // Unity destroyed it (the == null test).
        if (_defaultEnemyActions == null || _defaultEnemyActions.Count == 0 || _defaultEnemyActions[0] == null)
        {
            GameObject obj = new GameObject("EnemyDefaultAtk");
            obj.AddComponent<CommonAtkAction>();
            DontDestroyOnLoad(obj);
            _defaultEnemyActions = new List<GameObject> { obj };
        }
        return _defaultEnemyActions;
    }

    /// <summary>替一个单位自动出招：第一件能用的武器打随机敌人，都不能用就防御。</summary>
    private void AutoConfirm(Battler b)
    {
        if (b == null || !IsAlive(b))
        {
            return;
        }
        BattleCommand bc = null;
        // Scans the first attack page (up to 99 entries) and takes the first command that passes
        // CheckCanUse.
        foreach (BattleCommand c in b.GetBattleCommandPageAtk(0, 99).Item1)
        {
            if (c.CheckCanUse(false))
            {
                bc = c;
                break;
            }
        }
        if (bc == null)
        {
            // With no usable weapon the unit defends.
            bc = BattleCommand.NewForFangyu(b);
        }
        else
        {
            Battler t = GetRandomEnemySingle(b);
            // A random enemy becomes the single target; if none is available the target list is
            // left empty.
            bc.targets = t != null ? new List<Battler> { t } : new List<Battler>();
        }
        Debug.Log("[Battle] 自动出招 " + TeamBattleClient.WhoOf(b) + " → " + bc.originType + " " + bc.originId);
        // The menu is hidden before OnNewBattleCommand moves on to the next unit.
        BattleMenuPanel.GetInstance().Hide();
        OnNewBattleCommand(b, bc);
    }

    private void RefreshCommandCounts(bool broadcast)
    {
        // Totals count living player-team units split by remote control; done counts come from
        // queue entries of player-team units.
        _cmdMineTotal = 0;
        _cmdMateTotal = 0;
        foreach (Battler b in battlers)
        {
            if (b.battlerTeam != BattlerTeam.Player || !IsAlive(b))
            {
                continue;
            }
            if (TeamBattleClient.IsRemoteControlled(b))
            {
                _cmdMateTotal++;
            }
            else
            {
                _cmdMineTotal++;
            }
        }
        _cmdMineDone = commandingBattlers.Count(e => e.battler.battlerTeam == BattlerTeam.Player && !TeamBattleClient.IsRemoteControlled(e.battler));
        _cmdMateDone = commandingBattlers.Count(e => e.battler.battlerTeam == BattlerTeam.Player && TeamBattleClient.IsRemoteControlled(e.battler));
        if (broadcast && LockstepWindow)
        {
            // Sends the combined progress, such as "3/4", to the teammate in lockstep only.
            TeamBattleClient.BroadcastCmdWindow("cmdCount", (_cmdMineDone + _cmdMateDone) + "/" + (_cmdMineTotal + _cmdMateTotal));
        }
    }

    private bool AnyEnemyCommandQueued()
    {
        // True when any queued entry belongs to an enemy-team unit that is not remote-controlled.
        return commandingBattlers.Any(e => e.battler != null && e.battler.battlerTeam == BattlerTeam.Enemy && !TeamBattleClient.IsRemoteControlled(e.battler));
    }

    /// <summary>协同/反击：插到指令队列最前，下一个执行。</summary>
    internal void OnAddBattleCommandToFirst(Battler battler, BattleCommand bc)
    {
        // Index 0 puts the command ahead of everything, including the current unit's remaining
        // commands.
        commandingBattlers.Insert(0, (battler, new List<BattleCommand> { bc }));
    }

    internal static void RecordLastAtkBC(string actorId, BattleCommand bc)
    {
        // One entry per actor id; a later call overwrites the earlier command.
        _lastAtkBC[actorId] = bc;
    }

    internal static BattleCommand GetLastAtkBC(string actorId)
    {
        return _lastAtkBC.TryGetValue(actorId, out BattleCommand bc) ? bc : null;
    }

    //===================================执行===================================
    private IEnumerator HandleBattlerCommandCoroutine()
    {
        // A short pause before each command paces the playback.
        yield return new WaitForSeconds(0.2f);
        if (commandingBattlers.Count == 0)
        {
            // An empty queue hands control back to HandleBattlerCommand.
            HandleBattlerCommand();
            yield break;
        }
        var entry = commandingBattlers[0];
        // Takes the head entry's first command. The entry is removed only when its list empties,
        // so an enemy with two actions keeps its place at the head and runs its second action on
        // the next pass.
        BattleCommand bc = entry.commands.Count > 0 ? entry.commands[0] : null;
        if (bc != null)
        {
            entry.commands.RemoveAt(0);
        }
        if (entry.commands.Count == 0)
        {
            commandingBattlers.RemoveAt(0);
        }
        // 出手前已倒下（或已退场）的单位跳过
        if (bc == null || !IsAlive(entry.battler))
        {
            HandleBattlerCommand();
            yield break;
        }
        // A new token is opened per command and the stuck timer restarts, which Update uses to
        // spot a command that never finishes.
        currentBattler = entry.battler;
        _flowCmdSeq++;
        _flowStuckSec = 0f;
        // Remote-controlled units take the player path even on the enemy team, as happens in PVP.
        if (entry.battler.battlerTeam == BattlerTeam.Player || TeamBattleClient.IsRemoteControlled(entry.battler))
        {
            HandleActionPlayer(bc);
        }
        else
        {
            HandleActionEnemy(bc);
        }
    }

    private void HandleActionEnemy(BattleCommand bc)
    {
        // Idle commands only show their text and then finish the command.
        if (bc.originType == BattleCommanType.Idel)
        {
            BattleMsgPanel.GetInstance().Open(string.Format("{0} {1}", bc.user.GetBattlerName(), bc.bcText), true, () => StartCoroutine(OnFinishOneCommand()), false);
            return;
        }
        // The map entry is removed whether or not it was found; act stays null when it was
        // missing.
        _enemyActionObj.TryGetValue(bc, out GameObject act);
        _enemyActionObj.Remove(bc);
        ExecActionOrFinish(act, bc, null, "敌人招式");
    }

    /// <summary>一条指令演完：关令牌，一方全灭就结算，否则执行下一条。重复收尾（令牌已关）忽略。</summary>
    private IEnumerator OnFinishOneCommand()
    {
        // A token that is already closed means this command was already finished, by its own
        // callback or by Update's forced finish.
        if (_flowCmdClosedSeq == _flowCmdSeq)
        {
            Debug.LogWarning("[Battle] 指令令牌已关闭（重复收尾）→ 忽略 seq=" + _flowCmdSeq);
            yield break;
        }
        _flowCmdClosedSeq = _flowCmdSeq;
        _flowStuckSec = 0f;
        _executingCommand = null;
        // currentBattler is read before the wait, because the queue check below must refer to the
        // unit that just acted.
        Battler who = currentBattler;
        // 这个单位本回合的指令都执行完了：清协同/反击标记
        if (!commandingBattlers.Any(e => e.battler == who))
        {
            BuffUtil.ClearOnBattlerTurnEnd();
        }
        BattleMenuPanel.GetInstance().RefreshBottom();
        yield return new WaitForSeconds(0.1f);
        CountBattleSides(out int ownSide, out int enemySide);
        // When a side is at zero but TrySettleBattle declines (no living enemy seen yet),
        // execution simply goes on.
        if ((ownSide <= 0 || enemySide <= 0) && TrySettleBattle(ownSide, enemySide))
        {
            yield break;
        }
        HandleBattlerCommand();
    }

    internal void WaitCommon(float sec, UnityAction onfinish)
    {
        StartCoroutine(WaitCommonCoroutine(sec, onfinish));
    }

    /// <summary>
    /// Runs as a coroutine on this object, so it stops if the object is disabled or destroyed
    /// before the delay ends.
    /// </summary>
    private IEnumerator WaitCommonCoroutine(float sec, UnityAction onfinish)
    {
        yield return new WaitForSeconds(sec);
        onfinish();
    }

    //===================================伤害===================================
    /// <summary>
    /// 把算好的一次伤害落到目标身上：闪避、护盾、扣血、词条回复、被击后规则、阵亡，各有一条战斗消息。
    /// notFirst：同一次行动里后续的打击（第一击会让目标晃一下）。
    /// </summary>
    internal void ApplyDamageCommon(DamageInput di, UnityAction onfinish, bool notFirst)
    {
        Battler atker = di.atker;
        Battler defer = di.defer;
        // A missing or already-dead target produces no message at all; only the continuation runs.
        if (defer == null || defer.GetHp() <= 0)
        {
            onfinish();
            return;
        }
        // NoteRealHit is called before the miss check, so misses are noted too.
        NoteRealHit(atker, defer);
        if (di.isMiss)
        {
            BattleMsgPanel.GetInstance().Open(string.Format("{0}躲开了攻击！", defer.GetBattlerName()), false, onfinish);
            return;
        }
        List<string> lines = new List<string>();
        // Negative damage is clamped to 0.
        int damage = Math.Max(0, di.damage);
        int shield = defer.GetShield();
        // Damage 30 against shield 10 breaks it and leaves 20. Damage 5 against shield 10 leaves 0
        // damage, and on an enemy the shield field drops to 5; for other units the field is not
        // changed here.
        if (shield > 0 && damage > 0)
        {
            if (damage >= shield)
            {
                defer.OnShieldBroken();
                damage -= shield;
                lines.Add(string.Format("{0}的护盾被击破了！", defer.GetBattlerName()));
            }
            else
            {
                if (defer.battlerTeam == BattlerTeam.Enemy)
                {
                    defer.shield -= damage;
                }
                lines.Add(string.Format("{0}的护盾挡住了攻击！", defer.GetBattlerName()));
                damage = 0;
            }
        }
        string name = defer.GetBattlerName();
        (int _, int pierced) = defer.TakeDamage(damage, atker);
        // Tally and log record damage after the shield, including zero.
        BattleDamageTally.Add(atker, defer, damage);
        BattleEventLog.Add(new BattleEvent
        {
            kind = BattleEventKind.Damage,
            turn = turnNum,
            fromUnit = atker != null ? BattleUnitId.KeyOf(atker) : "",
            toUnit = BattleUnitId.KeyOf(defer),
            value = damage,
            hpAfter = defer.GetHp(),
            note = di.type.ToString(),
        });
        // The name was read before TakeDamage, so the message shows the name the unit had when
        // hit.
        lines.Add((di.isBaoji ? "会心一击！" : "") + string.Format("{0}受到{1}点伤害！", name, damage));
        // 击穿装甲的伤害落在战车的一个部件（或底盘）上，受损/破坏时报出来
        TankEquipHideSp part = pierced > 0 && defer.tankStat != null ? defer.tankStat.HitPart(pierced) : null;
        if (part != null)
        {
            lines.Add(part.GetMsgStr());
            defer.RefreshTankMaoyanAnim();
        }
        // The pending heal lands only if the target survived the hit.
        if (di.healTargetPending > 0 && defer.GetHp() > 0)
        {
            HealBattler(defer, di.healTargetPending);
            lines.Add(string.Format("{0}恢复了{1}点HP", defer.GetBattlerName(), di.healTargetPending));
        }
        // Attacker hooks run only when there is an attacker and positive damage got through.
        if (atker != null && damage > 0)
        {
            BuffUtil.affix_fanji(atker, defer);
            BuffUtil.shajiaoBlade(atker, defer);
            if (di.bc != null)
            {
                BuffUtil.dadengtoukui(atker, defer, di.bc);
            }
            // 变形虫（敌人开场 buff）被打时复活同伴
            if (defer.GetBuffNum("bianxingchong") != null)
            {
                BuffUtil.bianxingchong(di, atker, defer);
            }
        }
        // Defender on-hit hooks run on any positive damage, even without an attacker.
        if (damage > 0)
        {
            BuffUtil.jiakechong(defer);
            BuffUtil.affix_jichou2(defer);
            BuffUtil.legend_jichou2(defer);
        }
        if (defer.actorStat != null)
        {
            defer.UpdateSprite();
        }
        BattleMenuPanel.GetInstance().RefreshBottom();
        // Death is decided after every hook, so a heal applied above can keep the unit alive.
        bool dead = defer.GetHp() <= 0;
        if (dead)
        {
            lines.Add(defer.battlerTeam == BattlerTeam.Enemy ? string.Format("{0}被打倒了！", name) : string.Format("{0}倒下了……", name));
        }
        // Death handling is deferred until all messages have been shown, then the continuation
        // runs.
        UnityAction afterMsg = () =>
        {
            if (dead)
            {
                OnBattlerDie(defer, atker);
            }
            onfinish();
        };
        // Only the first hit of positive damage on a still-alive target plays the offset animation
        // before the messages.
        if (!notFirst && damage > 0 && IsAlive(defer))
        {
            defer.OffsetAnim(() => ShowLines(lines, 0, false, afterMsg), new Vector3(0.1f, 0f, 0f));
        }
        else
        {
            ShowLines(lines, 0, false, afterMsg);
        }
    }

    internal void ShowLines(List<string> lines, int index, bool firstClears, UnityAction onfinish)
    {
        // Each message's close callback opens the next; firstClears applies to index 0 only. An
        // empty list calls onfinish immediately.
        if (index >= lines.Count)
        {
            onfinish();
            return;
        }
        BattleMsgPanel.GetInstance().Open(lines[index], firstClears && index == 0, () => ShowLines(lines, index + 1, firstClears, onfinish));
    }

    internal static void HealBattler(Battler b, int value)
    {
        if (b.actorStat != null)
        {
            // The broadcast delta is the real HP change, so it can be smaller than value when HP
            // is capped.
            int last = b.actorStat.hp;
            b.actorStat.OnAddHp(value);
            TeamBattleClient.BroadcastHeal(b, b.actorStat.hp, b.actorStat.hp - last);
        }
        else
        {
            // Enemy HP is capped at its maximum. HP 80 of 100 healed by 50 becomes 100.
            b.enemyHp = Math.Min(b.enemyHp + value, b.enemyHpMax);
        }
    }

    /// <summary>单位阵亡：敌人记战果（经验、金钱、掉落、击杀数、赏金首）并退场；我方换倒地图。</summary>
    private void OnBattlerDie(Battler dead, Battler killer)
    {
        BattleEventLog.Add(new BattleEvent
        {
            kind = BattleEventKind.Death,
            turn = turnNum,
            fromUnit = killer != null ? BattleUnitId.KeyOf(killer) : "",
            toUnit = BattleUnitId.KeyOf(dead),
            hpAfter = dead.GetHp(),
        });
        // Kills count only against the other team.
        if (killer != null && killer.battlerTeam != dead.battlerTeam)
        {
            killer.killNumThisBigTurn++;
        }
        if (dead.battlerTeam == BattlerTeam.Enemy && dead.actorStat == null)
        {
            EnemyConfig ec = dead.enemyConfig;
            SavePlayer sp = SaveManager.GetSavePlayer();
            sp.killedEnmeyNum++;
            if (ec != null)
            {
                BattleParam.exp += ec.exp;
                BattleParam.gold += ec.gold;
                if (ec.isBoss && !beKilledWantedList.Contains(dead.id))
                {
                    beKilledWantedList.Add(dead.id);
                }
                foreach (StringIntConfig drop in ec.dropItems)
                {
                    // Entries without an id and drops blocked by the server client are skipped.
                    if (drop == null || string.IsNullOrEmpty(drop.id) || ServerBattleDropClient.BlockLocalEquipment(drop.id))
                    {
                        continue;
                    }
                    // drop.num is a percent chance: 25 gives a 25% roll. Each drop is rolled once
                    // per kill and adds at most one item.
                    if (UnityEngine.Random.Range(0f, 100f) < drop.num)
                    {
                        // A repeat drop increases the existing stack and keeps the item count in
                        // step with it.
                        if (BattleParam.getItems.TryGetValue(drop.id, out BattleParamGetItem gi))
                        {
                            gi.num++;
                            gi.item.num = gi.num;
                        }
                        else
                        {
                            BattleParam.getItems[drop.id] = new BattleParamGetItem(1, false, dead.legendLevel, 0) { item = new ItemInstance(drop.id, 1, false, 0, 0) };
                        }
                    }
                }
            }
            ServerBattleDropClient.NoteEnemyDefeated(dead.id, dead.legendLevel, dead.enemyHpMax);
            hippoRageWave.OnEnemyDown(dead);
            // Deactivation makes IsAlive false at once; CheckDeath removes the unit at turn end
            // because its HP is at or below zero.
            dead.gameObject.SetActive(false);
        }
        else if (dead.actorStat != null)
        {
            // Player-side and actor-based units stay in the list and only switch their sprite.
            dead.UpdateSprite();
        }
    }

    //===================================回合末===================================
    private delegate void BuffTick(Battler b, UnityAction next);

    /// <summary>
    /// Ticks run in this array order for every unit, one after another through the continuation.
    /// </summary>
    private static readonly BuffTick[] TurnEndTicks =
    {
        (b, next) => BuffUtil.ranshao(b, next),
        (b, next) => BuffUtil.bingdong(b, next),
        (b, next) => BuffUtil.liuxue(b, () => next()),
        (b, next) => BuffUtil.zhongsuan(b, next),
        (b, next) => BuffUtil.wanbahua(b, next),
    };

    /// <summary>
    /// 回合末逐个单位结算状态：燃烧、冰冻、流血、中酸、霸王花触手，再把其余 buff 的回合数减一
    /// （词条 affix_/传奇 legend_ 是常驻的，不减），最后是回合末回复与协同/反击标记清除。
    /// </summary>
    private void HandleCheckBuff(List<Battler> list, UnityAction onfinish)
    {
        // Starts at the first unit and the first tick.
        CheckBuffAt(list, 0, 0, onfinish);
    }

    private void CheckBuffAt(List<Battler> list, int index, int tick, UnityAction onfinish)
    {
        // After the last unit, the end-of-turn heals run for living units, flags are cleared and
        // the chain continues.
        if (index >= list.Count)
        {
            foreach (Battler b in list)
            {
                if (IsAlive(b))
                {
                    BuffUtil.affix_yiliao(b);
                    BuffUtil.qianshuimujing(b);
                }
            }
            BuffUtil.ClearOnBattlerTurnEnd();
            onfinish();
            return;
        }
        Battler battler = list[index];
        // A dead unit skips its remaining ticks and the countdown. A living unit counts its buffs
        // down once, after tick index reaches 5.
        if (!IsAlive(battler) || tick >= TurnEndTicks.Length)
        {
            if (IsAlive(battler))
            {
                CountDownBuffs(battler);
            }
            CheckBuffAt(list, index + 1, 0, onfinish);
            return;
        }
        // The continuation re-enters with the next tick for the same unit, so ticks that wait on
        // messages keep their order.
        TurnEndTicks[tick](battler, () => CheckBuffAt(list, index, tick + 1, onfinish));
    }

    private static void CountDownBuffs(Battler b)
    {
        // A snapshot of the keys lets ReduceBuff remove buffs during the loop. The prefixed keys,
        // the three tick buffs and both flags are not reduced.
        foreach (string key in b.battleBuffDic.Keys.ToList())
        {
            if (key.StartsWith("affix_") || key.StartsWith("legend_") || key == BuffID.ranshao || key == BuffID.bingdong
                || key == BuffID.liuxue || key == BuffID.xietongFlag || key == BuffID.fanjiFlag)
            {
                continue;
            }
            b.ReduceBuff(key, 1);
        }
    }

    /// <summary>回合末：阵亡的敌人移出单位表；一方全灭就结算（不再继续）。</summary>
    private void CheckDeath(UnityAction onfinish)
    {
        // Drops nulls and non-actor enemies at or below zero HP; player units stay even when down.
        battlers.RemoveAll(b => b == null || (b.battlerTeam == BattlerTeam.Enemy && b.actorStat == null && b.GetHp() <= 0));
        CountBattleSides(out int ownSide, out int enemySide);
        if ((ownSide <= 0 || enemySide <= 0) && TrySettleBattle(ownSide, enemySide))
        {
            return;
        }
        onfinish();
    }

    /// <summary>本回合标记了升星的传奇敌人升一星。</summary>
    private void CheckLegendLevelUp(UnityAction onfinish)
    {
        // One message per enemy that leveled up; with none, onfinish runs straight away.
        List<string> lines = new List<string>();
        foreach (Battler b in battlers)
        {
            if (b.battlerTeam == BattlerTeam.Enemy && b.isLegendLevelUp && IsAlive(b))
            {
                b.isLegendLevelUp = false;
                b.legendLevel++;
                lines.Add(string.Format("{0}变得更强了！", b.GetBattlerName()));
            }
        }
        ShowLines(lines, 0, false, onfinish);
    }

    /// <summary>数双方还能战斗的单位（我方=我方阵营，含远程队友）。</summary>
    private void CountBattleSides(out int ownSide, out int enemySide)
    {
        // Every non-player team counts as the enemy side, PVP opponents included.
        ownSide = 0;
        enemySide = 0;
        foreach (Battler b in battlers)
        {
            if (!IsAlive(b))
            {
                continue;
            }
            if (b.battlerTeam == BattlerTeam.Player)
            {
                ownSide++;
            }
            else
            {
                enemySide++;
            }
        }
        // These flags record that each side was seen alive at least once; TrySettleBattle relies
        // on the enemy flag.
        if (ownSide > 0)
        {
            _sawAlivePlayer = true;
        }
        if (enemySide > 0)
        {
            _sawAliveEnemy = true;
        }
    }

    /// <summary>
    /// 一方全灭就开始结算（只开一次）：我方全灭为败，敌方全灭（且本场见过活着的敌人）为胜，
    /// 胜利时报出战果并等服务端掉落入账后收尾。返回是否已在结算。
    /// </summary>
    private bool TrySettleBattle(int ownSide, int enemySide)
    {
        // Once settlement has started, every call reports true so callers stop the flow.
        if (_settleStarted)
        {
            return true;
        }
        // Defeat is checked first, so when both sides are at zero the battle is lost.
        if (ownSide <= 0)
        {
            _settleStarted = true;
            _settleWin = false;
            EndCommandPhase();
            BattleMsgPanel.GetInstance().Open("全灭了……", true, () => WaitCommon(0.5f, () => OnBattleEnd(false, false)));
            return true;
        }
        // Without a living enemy seen (for example, mirror enemies still hidden), zero enemies
        // does not count as a win and false is returned.
        if (enemySide <= 0 && _sawAliveEnemy)
        {
            _settleStarted = true;
            _settleWin = true;
            EndCommandPhase();
            List<string> lines = new List<string> { "战斗胜利！" };
            if (BattleParam.exp > 0)
            {
                lines.Add(string.Format("获得了{0}点经验值", BattleParam.exp));
            }
            if (BattleParam.gold > 0)
            {
                lines.Add(string.Format("获得了{0}G", BattleParam.gold));
            }
            // The first line clears the message panel before the results are listed.
            ShowLines(lines, 0, true, () =>
            {
                // Server drops are merged into BattleParam before the item lines, so those items
                // appear in the list.
                ServerBattleDropClient.SettleIntoBattleParam(true, false, () =>
                {
                    foreach (BattleParamGetItem gi in BattleParam.getItems.Values)
                    {
                        if (gi.item != null)
                        {
                            // Item messages are opened in a loop with no-op callbacks rather than
                            // chained, and the end wait runs right after.
                            BattleMsgPanel.GetInstance().Open(string.Format("得到了{0}×{1}", gi.item.GetShowName(), gi.num), false, () => { });
                        }
                    }
                    WaitCommon(0.5f, () => OnBattleEnd(true, true));
                });
            });
            return true;
        }
        return false;
    }

    /// <summary>新一轮出招：清场上消息，通知队友，点名第一个我方单位。</summary>
    private void OpenRoundCommandWindow()
    {
        // Opening a round clears the executing flag, the wait tip and old messages before the
        // teammate is told of the new turn.
        _roundExecuting = false;
        ClearWaitMateTip();
        BattleMsgPanel.GetInstance().Close();
        TeamBattleClient.BroadcastTurnStart(turnNum);
        BeginCommandPhase();
        // Runs on every round opening, before the first unit is named.
        RecordSnapshotAtBattleStart();
        AdvanceCommandPhase();
    }

    /// <summary>队友还在回放上一轮时先等他（超时放弃等待）；没有队友直接开下一轮。</summary>
    private bool WaitMatePlaybackBeforeNextRound()
    {
        // Returns false without a teammate or pending playback, so the caller opens the round
        // itself.
        if (!TeamBattleClient.HasRemoteMate || !_matePlaybackWaiting)
        {
            return false;
        }
        // The start time lets Update warn and later give up on waiting.
        _matePlaybackWaitFrom = Time.unscaledTime;
        WaitMatePlaybackTip(true, "等待队友的演出结束…");
        return true;
    }

    private void ClearWaitMateTip()
    {
        _waitMateTipText = null;
        _waitMateTipTimer = 0f;
    }

    private void HideBattleTip()
    {
        _tipOn = false;
        _tipExecuting = false;
        _tipExecElapsed = 0f;
        _tipWaitRemote = false;
        if (_idleTip != null)
        {
            _idleTip.gameObject.SetActive(false);
        }
    }

    //===================================计时器===================================
    internal void StartIdleTimer(Battler b)
    {
        _idleBattler = b;
        // A null unit leaves the timer inactive.
        _phaseTimerActive = b != null;
        _phaseRemain = DefaultIdleTimeoutSec;
        _autoConfirmWarned = false;
    }

    private void StopIdleTimer()
    {
        _idleBattler = null;
        _phaseTimerActive = false;
        _autoConfirmWarned = false;
        HideBattleTip();
    }

    private void ShowIdleTip(string text)
    {
        // The tip text is created lazily under this object and reused afterwards.
        if (_idleTip == null)
        {
            GameObject t = new GameObject("IdleTip");
            t.transform.SetParent(transform, false);
            _idleTip = t.AddComponent<TextMeshProUGUI>();
        }
        _idleTip.gameObject.SetActive(true);
        _idleTip.text = text;
        _tipOn = true;
    }

    private void Update()
    {
        // While paused, none of the timers or watchdogs below advance.
        if (isPause)
        {
            return;
        }
        // 出招超时：最后几秒提示，到时替他出招；队友连续超时后整阶段代打
        if (_phaseTimerActive && _idleBattler != null)
        {
            // Uses scaled time, so slowing timeScale lengthens the command window.
            _phaseRemain -= Time.deltaTime;
            // Once the remaining time is within AutoConfirmWarnSec, the tip shows whole seconds
            // left, rounded up, for example 2.3 shows "3".
            if (_phaseRemain <= AutoConfirmWarnSec)
            {
                _autoConfirmWarned = true;
                ShowIdleTip(string.Format("{0}秒后自动出招", Mathf.CeilToInt(Mathf.Max(0f, _phaseRemain))));
            }
            if (_phaseRemain <= 0f)
            {
                // The unit is read before StopIdleTimer clears the field.
                Battler b = _idleBattler;
                StopIdleTimer();
                // Short-circuit: the streak grows only for remote-controlled units.
                if (TeamBattleClient.IsRemoteControlled(b) && ++_idleStreak >= IdleTakeoverStreak)
                {
                    _autoRestRemote = true;
                }
                AutoConfirm(b);
            }
        }
        // 指令卡住（动作既没回调也没抛异常）：超时强制收尾，每场最多几次
        if (_flowCmdSeq > 0 && _flowCmdClosedSeq != _flowCmdSeq && !_settleStarted)
        {
            _flowStuckSec += Time.deltaTime;
            if (_flowStuckSec >= TokenMismatchRescueSec)
            {
                _flowStuckSec = 0f;
                // Forced finishes are capped per battle; after that, only one error is logged.
                if (_flowGuardFired < FlowGuardMaxPerBattle)
                {
                    _flowGuardFired++;
                    Debug.LogWarning("[Battle] 指令 " + _flowCmdSeq + " 超过 " + TokenMismatchRescueSec + " 秒没有收尾 → 强制收尾（第 " + _flowGuardFired + " 次）");
                    StartCoroutine(OnFinishOneCommand());
                }
                else if (!_flowGuardToldExhausted)
                {
                    _flowGuardToldExhausted = true;
                    Debug.LogError("[Battle] 本场强制收尾次数已用完，指令仍卡住");
                }
            }
        }
        // 结算开始后迟迟没收尾（例如掉落结算没有回音）：按结算结果直接收尾
        if (_settleStarted && !_battleEndStarted)
        {
            // Unscaled time, so a zero timeScale does not block the escape.
            _settlePanelHoldSec += Time.unscaledDeltaTime;
            if (_settlePanelHoldSec >= SettleEscapeHoldSec)
            {
                Debug.LogWarning("[Battle] 结算 " + SettleEscapeHoldSec + " 秒未收尾 → 直接结束战斗");
                // Ends with the outcome TrySettleBattle remembered.
                OnBattleEnd(true, _settleWin);
            }
        }
        // 等队友回放：超时不再等
        if (_matePlaybackWaiting && _matePlaybackWaitFrom > 0f)
        {
            float waited = Time.unscaledTime - _matePlaybackWaitFrom;
            if (!_matePlaybackWaitWarned && waited >= MatePlaybackWarnAfterSec)
            {
                _matePlaybackWaitWarned = true;
                WaitMatePlaybackTip(true, "队友演出较慢，继续等待…");
            }
            // The wait also ends at once if the teammate is gone, and the next round opens.
            if (waited >= MatePlaybackAbortAfterSec || !TeamBattleClient.HasRemoteMate)
            {
                _matePlaybackWaiting = false;
                _matePlaybackWaitFrom = -999f;
                OpenRoundCommandWindow();
            }
        }
    }

    //===================================河马狂暴===================================
    /// <summary>
    /// 同族狂暴：开战时记下上场的敌人，其中一只被打倒时，场上活着的同种敌人攻击上升 2 回合。
    /// </summary>
    internal class HippoRageWave
    {
        /// <summary>
        /// Enemies armed for the effect; each is removed the first time it is defeated.
        /// </summary>
        private readonly List<Battler> armed = new List<Battler>();

        internal void Arm(List<Battler> enemies)
        {
            armed.Clear();
            // Arm replaces the previous set with the given enemies.
            armed.AddRange(enemies);
        }

        internal void OnEnemyDown(Battler dead)
        {
            // Unarmed units, such as later summons or already-defeated ones, are ignored, so each
            // armed enemy triggers at most once.
            if (!armed.Remove(dead))
            {
                return;
            }
            foreach (Battler b in armed)
            {
                // Only living armed enemies with the same id as the defeated one are boosted;
                // other ids are unaffected.
                if (IsAlive(b) && b.id == dead.id)
                {
                    b.AddBuff(BuffID.atkUp, 2);
                }
            }
        }
    }
}
