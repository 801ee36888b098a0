/*
 * Sets up and opens a battle scene. Start points the battle camera at an off-screen texture,
 * resets the shared reward counters, builds the player side and then the enemy group, and in PVP
 * places the opponent's team on the enemy side. ShowEnemyCoroutine then chooses the opening. If
 * this machine mirrors a host with a live entry, it runs RemoteSyncEnterCoroutine. Otherwise it
 * runs the teammate join gate in RemoteJoinGateCoroutine, reveals the enemies and hands the first
 * command turn to a local menu or a remote teammate. The battlers list, enemyNameDic and the
 * static BattleParam, BattleRules and TeamBattleClient state carry data between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HunterNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class BattleManager : MonoBehaviour
{
	/// <summary>
	/// Created in Start. The camera draws into it and battleCanvas displays it, so the battle
	/// appears inside the UI instead of on screen directly.
	/// </summary>
	private RenderTexture battleRT;

	public Camera battleCamera;

	public RawImage battleCanvas;

	/// <summary>
	/// Start plays index 1 for boss battles and index 0 for all others, so a boss battle needs at
	/// least two clips.
	/// </summary>
	public AudioClip[] battleBgm;

	public GameObject battlerParent;

	public GameObject playerEmptyAction;

	public Material[] whiteMatArr;

	public Material deadBossMat;

	/// <summary>
	/// Start sets this to true during setup and back to false once the opening coroutine has been
	/// launched, not when that coroutine finishes.
	/// </summary>
	internal bool isPause;

	/// <summary>
	/// Starts at 1 in Start and is the turn number sent to teammates when the first round opens.
	/// </summary>
	internal int turnNum;

	internal Battler currentBattler;

	internal int playerInitCount;

	// ---------------- 入场回合门（RemoteJoinGateCoroutine）常量 ----------------
	//
	// 快路径（快照已到）到货即放行；否则按是否收到握手决定等多久。
	private const float RemoteJoinGateWaitSec = 10f;             // 有握手/快照通道：最多等队伍数据
	/// <summary>
	/// Used only when the main gate loop ends with no snapshot but with a handshake. The worst case
	/// with a handshake is therefore 10 + 3 = 13 seconds before the battle goes solo.
	/// </summary>
	private const float RemoteJoinSnapshotGraceSec = 3f;         // 快照没到但**有**握手信号：再给这么久（队友在路上）
	/// <summary>
	/// Returned by JoinGateWaitLimit while no handshake has arrived.
	/// </summary>
	private const float RemoteJoinGateNoSignalWaitSec = 5f;      // **完全没有信号**：5 秒早退
	private bool _matePlaybackWaiting;
	private bool _matePlaybackWaitWarned;
	private bool _mateGateDiagnosed;
	private const float MatePlaybackWarnAfterSec = 6f;
	private const float MatePlaybackAbortAfterSec = 75f;

	/// <summary>
	/// Holds the running staggered-appearance coroutine. RemoteSyncEnterCoroutine polls it until it
	/// becomes null or MirrorAppearTotalLimitSec runs out.
	/// </summary>
	Coroutine _mirrorAppearCo;
	/// <summary>
	/// Also the pause after each enemy is revealed in the normal opening, so three enemies add 3 ×
	/// 0.35 = 1.05 seconds of reveal time.
	/// </summary>
	private const float MirrorEnemyAppearStepSec = 0.35f;
	private const float MirrorAppearMaxStaggerSec = 1.8f;
	private const float MirrorAppearTotalLimitSec = 4f;
	private const float MirrorAppearUiWaitSec = 1f;
	private const float MirrorAppearCurtainSec = 0.65f;
	private const float MirrorAppearMsgSec = 2.5f;

	static GameObject _pickDecidedGroup;

	internal static bool LastBattleFriendly;

	private Battler _lastProbedTargets;

	public const float RemoteColumnX = 2.4f;

	public const float RemoteUnitGap = 1.5f;

	private BattleCommand _executingCommand;

	static List<GameObject> _defaultEnemyActions;

	// ================= 超时拿下 / 轮次门 =================

	const float DefaultIdleTimeoutSec = 40f;

	const int IdleTakeoverStreak = 3;

	Battler _idleBattler;

	bool _phaseTimerActive;

	float _phaseRemain;

	const float AutoConfirmWarnSec = 5f;

	bool _autoConfirmWarned;

	bool _phaseRemoteTurn;

	float _sharedWindowOpenedAt;

	internal const float TokenMismatchRescueSec = 8f;

	float _tokenMismatchSec;

	TextMeshProUGUI _idleTip;

	float _idleTipTimer;

	internal static bool ViewerMode;

	internal static bool ServerDrivenMode;

	static bool _replayOnly;

	bool _tipOn;

	bool _tipExecuting;

	float _tipExecElapsed;

	bool _tipWaitRemote;

	// ====== 自恢复 ======

	float _flowStuckSec;

	int _flowCmdSeq;

	int _flowGuardFired;

	const int FlowGuardMaxPerBattle = 3;

	bool _flowGuardToldExhausted;

	const float WaitMateTipResec = 4f;

	float _waitMateTipTimer;

	string _waitMateTipText;

	bool _roundExecuting;

	int _cmdMineDone;

	int _cmdMineTotal;

	int _cmdMateDone;

	int _cmdMateTotal;

	float _progressFullSec;

	float _readyStartSec;

	float _endStuckSec;

	bool _settleStarted;

	bool _battleEndStarted;

	bool _endBroadcastToMates;

	float _settlePanelHoldSec;

	const float SettleEscapeHoldSec = 90f;

	bool _sawAliveEnemy;

	bool _sawAlivePlayer;

	float _serverDeadlineAt;

	bool _rosterLogged;

	/// <summary>
	/// Returns the instance stored by Awake. Callers that run before this object's Awake get
	/// whatever instance still holds.
	/// </summary>
	public static BattleManager GetInstance()
	{
		return instance;
	}

	/// <summary>
	/// The instance is registered in Awake so other components can reach this manager from their
	/// own Start. Awake also caps rendering at 60 frames per second.
	/// </summary>
	void Awake()
	{
		instance = this;
		Application.targetFrameRate = 60;
	}

	private void Start()
	{
		// 1280×1120 colour target with a 16-bit depth buffer. The camera and the RawImage must
		// share this same texture.
		battleRT = new RenderTexture(1280, 1120, 16, RenderTextureFormat.ARGB32);
		battleCamera.targetTexture = battleRT;
		battleCanvas.texture = battleRT;
		isPause = true;
		// Resets the flow-guard and end-of-battle bookkeeping to its starting values before any
		// unit is built.
		beKilledWantedList = new List<string>();
		_flowCmdSeq = 0;
		_flowCmdClosedSeq = -1;
		_flowGuardFired = 0;
		_flowGuardToldExhausted = false;
		_flowStuckSec = 0f;
		_sawAliveEnemy = false;
		_sawAlivePlayer = false;
		_endStuckSec = 0f;
		_settlePanelHoldSec = 0f;
		_settleStarted = false;
		_battleEndStarted = false;
		_readyStartSec = 0f;
		if (BattleParam.isBoss)
		{
			GetComponent<AudioSource>().clip = battleBgm[1];
		}
		else
		{
			GetComponent<AudioSource>().clip = battleBgm[0];
		}
		GetComponent<AudioSource>().Play();
		// The reward totals live in shared static state, so they are cleared here to stop a
		// previous battle's experience, gold and items from carrying over.
		BattleParam.exp = 0;
		BattleParam.gold = 0;
		BattleParam.getItems = new Dictionary<string, BattleParamGetItem>();

		turnNum = 1;
		// Player units must exist before the friendly snapshot, the damage tally and
		// RegisterLocalUnits, which all act on the current roster.
		InitBattlerPlayer();

		// 战斗开始 → 友谊战固化“战前现状”为本场基线
		if (BattleRules.Friendly)
		{
			BattleFriendlySnapshot.Capture();
		}
		BattleDamageTally.Reset();
		TeamBattleClient.RegisterLocalUnits();
		TeamBattleRemote.EnsureSubscribe();
		// 向服务端开局（掉落权威）：开局超时守卫挂在本场 BattleManager 上；开局时定下的上场只数建敌群时照用
		ServerBattleDropClient.BeginRun();
		// Runs after BeginRun so the enemy count decided at the start is available when the group
		// is built.
		InitBattlerEnemyTeam();

		// PVP：把对手的真人队伍作为敌方注入
		if (BattleRules.PvpMode)
		{
			var oppInjected = false;
			try
			{
				if (!string.IsNullOrEmpty(BattleRules.PvpOppTeamJson))
				{
					oppInjected = InjectRemoteTeam(BattleRules.PvpOppTeamJson, BattleRules.PvpOppAccount, BattlerTeam.Enemy);
				}
			}
			catch (Exception e)
			{
				Debug.LogError($"[PVP] 注入对手队伍异常：{e.Message}\n{e.StackTrace}");
			}
			// Set even when injection failed or threw, so code that waits on this flag moves on
			// and does not stall.
			BattleRules.PvpOppReady = true;
			Debug.Log($"[PVP] 对手队伍注入{(oppInjected ? "成功" : "失败（或快照为空）")}（acc={BattleRules.PvpOppAccount}）");
		}

		BattleMenuPanel.GetInstance().Init();
		// The coroutine runs over later frames, and isPause is cleared on the next line without
		// waiting for it.
		StartCoroutine(ShowEnemyCoroutine());
		isPause = false;
	}

	/// <summary>
	/// Picks how many of the group prefab's children fight, in priority order. A count decided at
	/// the encounter is used first, clamped to the child count (5 decided with 3 children gives 3).
	/// Next comes a random roll for random groups, and otherwise every non-summon child. The chosen
	/// children are initialised and added to battlers but left inactive; ShowEnemyCoroutine reveals
	/// them.
	/// </summary>
	private void InitBattlerEnemyTeam()
	{
		// ---- PVP：本场敌方 = **对手的真人队伍**（开战时注入）⇒ 此处不建任何怪 ----
		if (BattleRules.PvpMode) {
			// The PVP branch creates only an empty EnemyGroup at the usual position and adds
			// nothing to battlers.
			var pvpParent = new GameObject("EnemyGroup");
			pvpParent.transform.SetParent(battlerParent.transform);
			pvpParent.transform.localPosition = enemyGroupPos;
			Debug.Log("[PVP] 本场敌方 = **对手的真人队伍**（开战时注入）⇒ 不建敌群怪，只留空容器");
			return;
		}
		var enemyGroupObj = Instantiate(BattleParam.enemyGroupPrefab);
		enemyGroupObj.name = "EnemyGroup";
		enemyGroupObj.transform.SetParent(battlerParent.transform);
		enemyGroupObj.transform.localPosition = enemyGroupPos;
		var groupConfig = enemyGroupObj.GetComponent<EnemyGroupConfig>();
		//计算消灭时主角可学技能的最大个体数
		var nonSummonCount = 0;
		for (var i = 0; i < enemyGroupObj.transform.childCount; i++)
		{
			if (!enemyGroupObj.transform.GetChild(i).GetComponent<Battler>().isSummon) { nonSummonCount++; }
		}

		var enemyCount = 0;
		// ★ 遇敌当场**定案的只数**；不超过敌群实际挂的只数。
		var decided = ConsumeDecidedEnemyPick(BattleParam.enemyGroupPrefab);
		if (decided >= 0)
		{
			enemyCount = Math.Min(decided, enemyGroupObj.transform.childCount);
			Debug.Log($"[TeamBattle] ★敌群按**遇敌当场定案的只数**编队：{enemyCount} 只（早期 setup 同源 ⇒ 参战端不会多建怪）");
		}
		else if (groupConfig.isRandom)
		{
			enemyCount = 0;
			if (enemyGroupObj.transform.childCount > 1)
			{
				// Each non-summon child joins with chance actors × 0.1 + 0.3. With 3 actors that
				// is 0.6 per child. A group with a single child skips the roll entirely.
				var joinRate = SaveManager.GetSavePlayer().actors.Count * 0.1f + 0.3f;
				for (var j = 0; j < enemyGroupObj.transform.childCount; j++)
				{
					if (!enemyGroupObj.transform.GetChild(j).GetComponent<Battler>().isSummon && UnityEngine.Random.Range(0f, 1f) < joinRate) { enemyCount++; }
				}
			}

			// Guarantees at least one enemy even when every roll fails.
			enemyCount = Math.Max(1, enemyCount);
		}
		else
		{
			enemyCount = nonSummonCount;
		}

		// The children are activated in order from index 0. With enemyCount larger than the number of
		// non-summoned children, summons near the front can be included.
		foreach (Transform child in enemyGroupObj.transform) { child.gameObject.SetActive(false); }

		var activatedEnemies = new List<Battler>();
		for (var k = 0; k < enemyCount; k++)
		{
			var enemy = enemyGroupObj.transform.GetChild(k).GetComponent<Battler>();
			if (enemyNameDic.ContainsKey(enemy.id)) { enemyNameDic[enemy.id]++; }
			else { enemyNameDic.Add(enemy.id, 1); }

			enemy.battlerTeam = BattlerTeam.Enemy;
			enemy.InitForEnemy();
			RuntimeEnemyGroup.ApplySpecLegend(BattleParam.enemyGroupPrefab, enemy);
			battlers.Add(enemy);
			activatedEnemies.Add(enemy);
		}
		// Only ids taken more than once get a suffix. Each copy receives StringUtil.GetSortName
		// with 0, 1, 2… in battlers order, so a lone enemy keeps its plain name.
		foreach (var pair in enemyNameDic)
		{
			if (pair.Value <= 1) { continue; }
			var sortIndex = 0;
			foreach (var battler in battlers)
			{
				if (battler.battlerTeam == BattlerTeam.Enemy && battler.id.Equals(pair.Key))
				{
					battler.battlerName += StringUtil.GetSortName(sortIndex);
					sortIndex++;
				}
			}
		}

		hippoRageWave.Arm(activatedEnemies);

		// In an all-legend battle every activated enemy becomes legend level 1. Its maximum HP is
		// multiplied by its HP power and refilled, and it gains 5 of damageResist. The meet
		// counter rises once per enemy, and legendAttention is reset each time.
		if (BattleParam.isAllLegend)
		{
			foreach (var enemy in activatedEnemies)
			{
				enemy.legendLevel = 1;
				SaveManager.GetSavePlayer().meetLegendEnmeyNum++;
				var enmeyDataPower = enemy.GetEnmeyDataPower(PropertyType.HP);
				enemy.enemyHpMax = (int)(enemy.enemyHpMax * enmeyDataPower);
				enemy.enemyHp = enemy.enemyHpMax;
				SaveManager.GetSavePlayer().legendAttention = 0f;
				enemy.AddBuff(BuffID.damageResist, 5);
			}
		}
		else
		{
			// Otherwise at most one random enemy becomes a legend. This needs no boss among the
			// activated enemies, a dungeon loot star cap of 0 or less, and either the forced
			// setting or a roll under legendAttention (0.2 gives a 20% chance).
			var hasBoss = false;
			foreach (var enemy in activatedEnemies) { if (enemy.enemyConfig.isBoss) { hasBoss = true; break; } }
			// 地城队伍场禁用传奇种子
			if (!hasBoss && BattleTuning.DungeonLootStarMax <= 0 &&
			    (GameSetting.MUST_MEET_LEGEND || UnityEngine.Random.Range(0f, 1f) < SaveManager.GetSavePlayer().legendAttention))
			{
				var legendEnemy = activatedEnemies[UnityEngine.Random.Range(0, activatedEnemies.Count)];
				legendEnemy.legendLevel = 1;
				SaveManager.GetSavePlayer().meetLegendEnmeyNum++;
				var enmeyDataPower = legendEnemy.GetEnmeyDataPower(PropertyType.HP);
				legendEnemy.enemyHpMax = (int)(legendEnemy.enemyHpMax * enmeyDataPower);
				legendEnemy.enemyHp = legendEnemy.enemyHpMax;
				SaveManager.GetSavePlayer().legendAttention = 0f;
				legendEnemy.AddBuff(BuffID.damageResist, 5);
			}
		}
	}

	private IEnumerator ShowEnemyCoroutine()
	{
		// RemoteSyncMode alone is not enough. ShouldMirrorEnter must confirm an entry for this
		// battle, otherwise the mode is cleared and the battle opens as a normal one.
		if (TeamBattleClient.RemoteSyncMode)
		{
			// 只有**本场真的有入场提交**才走镜像入场；RemoteSyncMode 可能是上一场残留的，
			// 那样会用上一场的数据建单位 ⇒ 按单人战开并复位。
			if (!TeamBattleRemote.ShouldMirrorEnter())
			{
				Debug.LogWarning("[TeamBattle] 战斗开场：RemoteSyncMode=true 但本场没有入场提交（上一场残留） → 按**单人战**开，并复位残留镜像位");
				TeamBattleClient.RemoteSyncMode = false;
			}
			else { yield return StartCoroutine(RemoteSyncEnterCoroutine()); yield break; }
		}
		// The join gate runs before the rejection check, so a rejection received while waiting
		// still closes this battle.
		yield return StartCoroutine(RemoteJoinGateCoroutine());
		if (TeamBattleClient.ConsumeEncounterRejected())
		{
			// 队友正在开战、这次遇敌不算数，**先告知再关**。
			var msg = TeamBattleClient.EncounterRejectTip;
			BattleMsgPanel.GetInstance().Open(
				string.IsNullOrEmpty(msg)
					? "队友正在开战，已退出本次遇敌，等待同战…"
					: msg,
				true, delegate { });
			OnBattleEnd(true, false);
			yield break;
		}
		// 我方没有站着的人（全灭后又遇敌）：不出怪，直接按败北收场
		CountBattleSides(out var ownSide, out var _);
		// With no standing player units the battle goes straight to settlement as a defeat. The
		// coroutine only stops if TrySettleBattle reports that it handled it.
		if (ownSide <= 0 && TrySettleBattle(ownSide, 1)) { yield break; }
		// 5% ambush opening: every enemy is shown at once, and OnPlayerOkAllCommand is called
		// straight after the command phase begins, without first opening the command menu.
		if (UnityEngine.Random.Range(0f, 1f) < 0.05f)
		{
			foreach (var pair in enemyNameDic)
			{
				foreach (var enemy in battlers.ToList())
				{
					if (enemy.battlerTeam == BattlerTeam.Enemy && enemy.id.Equals(pair.Key)) { enemy.gameObject.SetActive(true); }
				}
			}

			BattleMsgPanel.GetInstance().Open("怪物突袭！", isFirstOpen: true, delegate { });
			yield return new WaitForSeconds(0.5f);
			BattleMsgPanel.GetInstance().Close();
			ApplyRestoreAtBattleStart();
			BeginCommandPhase();
			RecordSnapshotAtBattleStart();
			TeamBattleClient.BroadcastTurnStart(turnNum);
			GetInstance().OnPlayerOkAllCommand();
		}
		else
		{
			// Normal opening: enemies are revealed species by species with a sound and a 0.35
			// second gap each. One message is shown per species, and only the first message is
			// opened as a first open.
			var index = 0;
			foreach (var pair in enemyNameDic)
			{
				foreach (var enemy in battlers.ToList())
				{
					if (enemy.battlerTeam == BattlerTeam.Enemy && enemy.id.Equals(pair.Key)) { enemy.gameObject.SetActive(true); AudioSEManager.GetInstance().OnEnemyShow(); yield return new WaitForSeconds(MirrorEnemyAppearStepSec); }
				}
				BattleMsgPanel.GetInstance().Open(
					$"{StringUtil.GetNameById(pair.Key)}出现了！",
					index == 0,
					delegate { });
				index++;
			}

			// A separate 5% roll adds buff beituxi with value 1 to every enemy after the reveal.
			if (UnityEngine.Random.Range(0f, 1f) < 0.05f)
			{
				yield return new WaitForSeconds(0.5f);
				BattleMsgPanel.GetInstance().Open("但是怪物未察觉！", isFirstOpen: true, delegate { });
				foreach (var enemy in battlers.ToList()) { if (enemy.battlerTeam == BattlerTeam.Enemy) { enemy.AddBuff(BuffID.beituxi, 1); } }
			}

			yield return new WaitForSeconds(0.5f);
			BattleMsgPanel.GetInstance().Close();
			ApplyRestoreAtBattleStart();
			// 通知所有在场队友：本轮开始
			TeamBattleClient.BroadcastTurnStart(turnNum);
			BeginCommandPhase();
			RecordSnapshotAtBattleStart();
			// The first unit to command decides the flow. A remote-controlled unit is either
			// auto-confirmed, when AutoRestRemotePhase is set, or is sent "yourTurn" outside a
			// lockstep window. A local unit gets the menu. The idle timer starts in both non-auto
			// cases.
			var next = NextCommandBattler();
			if (next != null && TeamBattleClient.IsRemoteControlled(next))
			{
				if (AutoRestRemotePhase)
				{
					// 队友已超时：替他**整队**自动出招。
					Debug.Log($"[TeamBattle] 队友已超时 → 替队友自动出招（整队）{TeamBattleClient.WhoOf(next)}");
					AutoConfirm(next);
				}
				else
				{
					// 锁定窗里**不弹私轮**。
					if (!LockstepWindow) { TeamBattleClient.BroadcastAct(next, "yourTurn"); }
					StartIdleTimer(next); // 队友出招也计入“整队超时”检测
				}
			}
			else
			{
				BattleMenuPanel.GetInstance().Active(next);
				StartIdleTimer(next);
			}
		}
	}

	/// <summary>
	/// Undoes the most recent locally entered command and returns its battler, or null if there is
	/// none. On a joining client the transport layer decides when it can undo an upload. Otherwise
	/// the list is scanned from newest to oldest, skipping empty and remote-controlled entries so
	/// teammates' submitted commands stay. In a lockstep window on the host the counts are
	/// refreshed after removal.
	/// </summary>
	internal Battler CancelLastPlayerCommond()
	{
		// 参战端：上传队列里可能还留着上一条命令，只能由传输层说清楚要撤哪一条。
		if (TeamBattleClient.RemoteSyncMode && !TeamBattleClient.IsHostMode
			&& TeamBattleRemote.TryCancelLastUpload(this, out var undone))
		{
			return undone;
		}
		for (var i = commandingBattlers.Count - 1; i >= 0; i--)
		{
			var tuple = commandingBattlers[i];
			//跳过其他联队方已预提交的合法命令，只撤回本机刚输入的
			if (tuple.battler == null || TeamBattleClient.IsRemoteControlled(tuple.battler)) { continue; }
			commandingBattlers.RemoveAt(i);
			if (LockstepWindow && TeamBattleClient.IsHostMode) { RefreshCommandCounts(true); }
			return tuple.battler;
		}
		return null;
	}

	/// <summary>
	/// Returns the player unit with the lowest sort value that has no entry in commandingBattlers,
	/// or null when every player unit has one. With units sorted 2, 0, 1 and the unit sorted 0
	/// already commanded, the unit sorted 1 is returned.
	/// </summary>
	public Battler GetPlayerBattlerThatNoCommand()
	{
		var commandingList = new List<Battler>();
		foreach (var tuple in commandingBattlers)
		{
			if (tuple.battler.battlerTeam == BattlerTeam.Player) { commandingList.Add(tuple.battler); }
		}

		var noCommandList = new List<Battler>();
		foreach (var battler in battlers)
		{
			if (battler.battlerTeam == BattlerTeam.Player && !commandingList.Contains(battler)) { noCommandList.Add(battler); }
		}
		if (noCommandList.Count <= 1) { return noCommandList.Count == 1 ? noCommandList[0] : null; }
		noCommandList = noCommandList.OrderBy(p => p.sort).ToList();
		return noCommandList[0];
	}

	/// <summary>
	/// Builds the mirrored battle on a joining client. It parses the host setup, unpacks the host
	/// team and injects it on the player side, or the enemy side in PVP. It then rebuilds the
	/// host's enemies, waits for the staggered appearance and starts the event replay queue.
	/// Without a setup only the enemies are rebuilt.
	/// </summary>
	private IEnumerator RemoteSyncEnterCoroutine()
	{
		var setupJson = TeamBattleClient.RemoteSetupJson;
		long hostAcc = 0L;
		if (!string.IsNullOrEmpty(setupJson))
		{
			SetupPayload payload = null;
			try { payload = JsonUtility.FromJson<SetupPayload>(setupJson); }
			catch { }
			if (payload == null)
			{
				Debug.LogWarning($"[TeamBattle] 参战端入场：setup 解析失败（len={setupJson.Length}）→ 无法注入主机队");
			}
			else if (string.IsNullOrEmpty(payload.team))
			{
				Debug.LogWarning($"[TeamBattle] 参战端入场：setup 里没有主机队快照（hostAcc={payload.accountId} team=空 setup长度={setupJson.Length}）→ 无法注入主机队");
			}
			else
			{
				hostAcc = payload.accountId;
				var teamJson = TeamSnapshotZip.Unpack(payload.team);
				// Logged only when unpacking changed the length, which shows that the snapshot was
				// sent packed.
				if (teamJson != null && teamJson.Length != (payload.team?.Length ?? 0))
				{
					Debug.Log($"[TeamBattle] 参战端解压主机整队快照 {payload.team.Length} → {teamJson.Length} 字符");
				}
				var hostTeamSide = BattleRules.PvpMode ? BattlerTeam.Enemy : BattlerTeam.Player;
				var injected = false;
				var threw = false;
				try { injected = InjectRemoteTeam(teamJson, hostAcc, hostTeamSide); }
				catch (Exception e)
				{
					injected = false;
					threw = true;
					Debug.LogWarning($"[TeamBattle] 参战端注入主机队**抛异常**（第 1 次）hostAcc={hostAcc} team长度={payload.team.Length} → **不再重试**（异常可能发生在建槽位之后，InjectRemoteTeam 没有幂等守卫，重试会重复建单位）；异常={e.Message}");
				}
				Debug.Log($"[TeamBattle] 参战端注入主机队 result={injected} hostAcc={hostAcc} team长度={payload.team.Length}");
				if (!injected && threw)
				{
					Debug.LogWarning($"[TeamBattle] 参战端注入主机队**异常后不重试** hostAcc={hostAcc} team长度={payload.team.Length} → 本场该队友单位可能不完整（部分槽位可能已建，重试会重复建单位，故不重试；伤害/飘字仍会到）");
				}
				// A retry is made only for a false result with no exception. A throw may already
				// have created some units, and a second call could duplicate them.
				if (!injected && !threw)
				{
					// 返回 false 的路径没有副作用 ⇒ 等一帧后重试一次
					Debug.LogWarning($"[TeamBattle] 参战端注入主机队**失败**（第 1 次）hostAcc={hostAcc} team长度={payload.team.Length} → 等一帧后重试一次（return false 路径零副作用）");
					yield return null;
					var retryThrew = false;
					try { injected = InjectRemoteTeam(teamJson, hostAcc, hostTeamSide); }
					catch (Exception e)
					{
						injected = false;
						retryThrew = true;
						Debug.LogWarning($"[TeamBattle] 参战端注入主机队**重试仍失败** hostAcc={hostAcc} team长度={payload.team.Length} → 本场该队友单位不会出现在演出里（伤害/飘字仍会到）；异常={e.Message}");
					}
					if (injected)
					{
						Debug.Log($"[TeamBattle] 参战端注入主机队重试成功 hostAcc={hostAcc}");
					}
					else if (!retryThrew)
					{
						Debug.LogWarning($"[TeamBattle] 参战端注入主机队**重试仍失败** hostAcc={hostAcc} team长度={payload.team.Length} → 本场该队友单位不会出现在演出里（伤害/飘字仍会到）");
					}
				}
				// Set after the injection attempt whether or not it succeeded, so PVP waiting does
				// not hang.
				if (BattleRules.PvpMode) { BattleRules.PvpOppReady = true; }
			}
		}
		else
		{
			Debug.LogWarning("[TeamBattle] 参战端入场：本机没有 setup（RemoteSetupJson 为空）→ 只重建敌人、不起队列");
		}

		// Checked after injection, so a cancelled entry can still have added the host team, but no
		// enemies or queue are started.
		if (TeamBattleRemote.IsEntryCancelled)
		{
			Debug.LogWarning("[TeamBattle] 本场已取消入场 → 不重建敌人、不启动事件队列（避免空壳战斗）");
			yield break;
		}

		if (BattleRules.PvpMode)
		{
			Debug.Log("[PVP] 参战端入场：敌方 = **注入的对手真人队伍** ⇒ 跳过 RebuildEnemies（不清对手、也不建占位怪）");
		}
		else
		{
			RebuildEnemies(TeamBattleRemote.EnemiesList, true);
		}

		StartMirrorEnemyAppear();
		var appearAt = Time.unscaledTime;
		// Measured with unscaled time, so a changed time scale does not stretch the 4-second
		// limit.
		while (_mirrorAppearCo != null && Time.unscaledTime - appearAt < MirrorAppearTotalLimitSec) { yield return null; }
		if (_mirrorAppearCo != null)
		{
			Debug.LogWarning($"[TeamBattle] 逐个入场超时（{MirrorAppearTotalLimitSec}s）→ 不再等它，直接起回放队列（怪由 `ForceShowPendingMirrorEnemies` 收尾时全部显示）");
			EnsureAllMirrorEnemiesAppeared("逐个入场超时");
		}

		TeamBattleRemote.StartQueue(this);
		Debug.Log($"[TeamBattle] 参战端镜像入场完成，等待事件流 hostAcc={hostAcc} [入战耗时] 本机入场={TeamBattleClient.SecondsSinceSetupArrived():0.00}s 合计(受邀→能出招)={TeamBattleClient.SecondsSinceInvite():0.00}s");
		// The state sync is requested only after the queue is running, so its answer has a
		// consumer.
		TeamBattleClient.AskStateSync();
	}

	/// <summary>
	/// Returns 0 when the snapshot is ready, 5 seconds with no handshake, and 10 seconds with one.
	/// The gate loop re-evaluates this every frame. A handshake at 4 seconds therefore extends the
	/// wait to 10, but one at 6 seconds comes too late because the loop already ended at 5.
	/// </summary>
	internal static float JoinGateWaitLimit(bool snapshotReady, bool helloArrived)
	{
		if (snapshotReady) { return 0f; }
		if (!helloArrived) { return RemoteJoinGateNoSignalWaitSec; }
		return RemoteJoinGateWaitSec;
	}

	/// <summary>
	/// Runs on the host before enemies appear. It waits for the teammate's full team snapshot,
	/// injects it and broadcasts the setup. If the snapshot never lands, the injection fails or the
	/// mate leaves, it tells the teammate with NoJoin and opens the battle solo.
	/// </summary>
	private IEnumerator RemoteJoinGateCoroutine()
	{
		// 剧情战（storySoloActorId 非空）必须独自上场，跳过联队等待
		if (!string.IsNullOrEmpty(BattleParam.storySoloActorId)) { yield break; }
		// 先等**守候通道**确认加入成功
		for (float t0 = 0f; !TeamBattleClient.RoomConfirmed && t0 < 1.5f; t0 += Time.deltaTime) { yield return null; }
		Debug.Log($"[TeamBattle] Gate confirmed={TeamBattleClient.RoomConfirmed} hasMate={TeamBattleClient.HasRemoteMate} ready={TeamBattleClient.RemoteSnapshotReady}");
		if (!TeamBattleClient.HasRemoteMate) { yield break; }
		// Starts the clock behind RemoteWaitElapsed, which the loop below compares against
		// JoinGateWaitLimit.
		TeamBattleClient.BeginRemoteWait();
		while (!TeamBattleClient.RemoteSnapshotReady && !TeamBattleClient.MateGoneAway
			&& TeamBattleClient.RemoteWaitElapsed < JoinGateWaitLimit(TeamBattleClient.RemoteSnapshotReady, TeamBattleClient.RemoteHelloArrived)) { yield return null; }
		Debug.Log($"[TeamBattle] Gate {(TeamBattleClient.RemoteSnapshotReady ? "【快路径·快照已到】" : (TeamBattleClient.MateGoneAway ? "【队友已走·立刻收尾】" : (TeamBattleClient.RemoteHelloArrived ? "【长窗·已握手】" : "【无信号早退】")))} 握手={TeamBattleClient.RemoteHelloArrived} 快照={TeamBattleClient.RemoteSnapshotReady} 队友已走={TeamBattleClient.MateGoneAway}（退战标记={TeamBattleClient.HasAbortPending} 确认掉线={TeamBattleClient.HasOfflineMate}） 用时={TeamBattleClient.RemoteWaitElapsed:0.0}s 本次上限={JoinGateWaitLimit(TeamBattleClient.RemoteSnapshotReady, TeamBattleClient.RemoteHelloArrived):0.#}s");
		// ★ 快照没到，但队友**发过握手**且没走 ⇒ 队友在路上 ⇒ **再给一小窗**。
		if (!TeamBattleClient.RemoteSnapshotReady && TeamBattleClient.RemoteHelloArrived && !TeamBattleClient.MateGoneAway)
		{
			Debug.Log($"[TeamBattle] Gate：收到队友轻量握手（acc={TeamBattleClient.RemoteHelloAccountId} 第 {TeamBattleClient.RemoteHelloSeq} 次）→ 队友在路上，继续等全量队伍数据，最多再 {RemoteJoinSnapshotGraceSec} 秒");
			for (float t1 = 0f; !TeamBattleClient.RemoteSnapshotReady && !TeamBattleClient.MateGoneAway && t1 < RemoteJoinSnapshotGraceSec; t1 += Time.deltaTime)
				yield return null;
		}
		// HasRemoteMate is checked again because the teammate can disappear during the wait.
		if (TeamBattleClient.RemoteSnapshotReady && TeamBattleClient.HasRemoteMate)
		{
			// 统一注入通路：整队动态装载
			long injAcc = TeamBattleClient.RemoteAccountId;
			string injSnap = TeamBattleClient.ConsumeRemoteSnapshot();
			bool injOk;
			// ★ 注入可能**抛异常** ⇒ 按注入失败处理，不重试（避免重复建单位）。
			string injThrew = null;
			// An exception counts as a failed injection and is not retried, for the same
			// duplicate-unit reason as on the joining side.
			// PVP 的对手队伍开战时已注入敌方（PvpOppTeamJson），这里不再注入
			try { injOk = BattleRules.PvpMode ? BattleRules.PvpOppReady : InjectRemoteTeam(injSnap, injAcc, BattlerTeam.Player); }
			catch (Exception e) { injOk = false; injThrew = e.Message; }
			if (injThrew != null) { Debug.LogWarning($"[TeamBattle] Gate：注入队友整队**抛异常**（acc={injAcc} len={(injSnap?.Length ?? 0)}）→ 按注入失败处理（**不重试**，避免重复建单位）：{injThrew}"); }
			if (injOk)
			{
				// 注入成功 ⇒ 向参战端发 setup
				var (enemyIds, enemyNames) = BuildEnemiesInfo();
				// The setup carries the enemy group prefab name (empty when there is none), the
				// boss flag and the enemy ids and names for the joining side to rebuild.
				TeamBattleClient.BroadcastSetup(BattleParam.enemyGroupPrefab != null ? BattleParam.enemyGroupPrefab.name : "", BattleParam.isBoss, enemyIds, enemyNames);
			}
			else
			{
				// 快照到了却注入失败 ⇒ 显式告知客机，两端都明确退出联队。
				Debug.Log($"[TeamBattle] Gate：快照已到（acc={injAcc} seq={TeamBattleClient.RemoteSnapshotSeq} len={(injSnap?.Length ?? 0)}）但注入失败 → 参战端不会收到 setup（卡在等待参战）");
				TeamBattleClient.BroadcastNoJoin("没能进入队友的战斗（整队注入失败）");
				TeamBattleClient.TipGateOnHost("队友的队伍数据注入失败，本场先由你独自迎战");
			}
		}
		else
		{
			// Values are captured once so the log and the NoJoin reason agree. The reason is "mate
			// left" first, then "data not delivered" when a handshake was seen, else "timed out".
			var helloSeen = TeamBattleClient.RemoteHelloArrived;
			var mateGone = TeamBattleClient.MateGoneAway;
			Debug.Log($"[TeamBattle] Gate【{(mateGone ? "队友已走·立刻收尾" : (helloSeen ? "长窗·已握手" : "无信号早退"))}】等满 {TeamBattleClient.RemoteWaitElapsed:0.0} 秒仍未收到**完整**队伍数据（轻量握手={helloSeen}，acc={TeamBattleClient.RemoteHelloAccountId}，队友已走={mateGone}〔退战标记={TeamBattleClient.HasAbortPending} 确认掉线={TeamBattleClient.HasOfflineMate}〕）→ 本场按单人开打；参战端会被 TNoJoin 明确收尾（查客机 Op31 是否发出 / 服务端是否转发）");
			if (mateGone)
			{
				TeamBattleClient.BroadcastNoJoin("队友已离开本场战斗");
				TeamBattleClient.TipGateOnHost("队友已离开本场，本场不再等他入场");
			}
			else
			{
				TeamBattleClient.BroadcastNoJoin(helloSeen ? "没能进入队友的战斗（队伍数据没送达）" : "没能进入队友的战斗（等待超时）");
				TeamBattleClient.TipGateOnHost(helloSeen ? "队友的队伍数据没能送达，本场先由你独自迎战" : "没能等到队友的队伍数据，本场先由你独自迎战");
			}
		}
	}

}
