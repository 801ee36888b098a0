using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using HunterNet;
using UnityEngine;
using Xunit;
using static TestEnv;

// Battle flow: the test builds what the battle scene holds (BattleManager with its fields, the battler
// parent, the message and menu panels) and plays the battle with the joystick as the player does.
// Team battle and PVP: two players in one room through the server stand-in, each with its own copy of the game (TeamSide).
[Collection("Engine")]
public class BattleFlowTests : IDisposable
{
    const float Frame = 1f / 30f;

    readonly TestEnv env = new TestEnv();
    GameManager gm;
    BattleMenuPanel menu;
    BattleManager bm;
    ActorStat actor;
    bool won;
    bool lost;

    public BattleFlowTests()
    {
        UnityEngine.Random.InitState(20240607);
    }

    public void Dispose()
    {
        env.Dispose();
        // a team battle test that failed mid-battle leaves no room or PVP rules to the next test
        TeamBattleClient.LeaveRoom();
        TeamBattleClient.ReportBattleEnding();
    }

    void NewParty(int level, bool weapon, string actorId = "main1")
    {
        SaveManager.New(0);
        SavePlayer sp = SaveManager.GetSavePlayer();
        actor = new ActorStat(actorId, level);
        if (weapon)
        {
            actor.equiped[0] = new ItemInstance("wp_0001", 1, false);
        }
        sp.actors.Add(actor);
        sp.gold = 100;
        gm = new GameObject("GameManager").AddComponent<GameManager>();
    }

    /// <summary>The map's encounter, then the battle scene's objects as Unity would load them.</summary>
    void StartBattle(string groupId, bool banEscape)
    {
        BattleParam.banEscape = banEscape;
        BattleParam.onWinBattleAction = () => won = true;
        BattleParam.onLoseBattleAction = () => lost = true;
        gm.OnBattleForEnemyGroup(RuntimeEnemyGroup.Build(groupId));
        Assert.True(gm.BattleSceneBusy());
        bm = TestEnv.LoadBattleScene();
        menu = BattleMenuPanel.GetInstance();
    }

    bool Ended
    {
        get { return !gm.BattleSceneBusy(); }
    }

    Battler Enemy
    {
        get { return bm.battlers.FirstOrDefault(b => b.battlerTeam == BattlerTeam.Enemy); }
    }

    /// <summary>Runs frames until the menu asks for a command (true) or the battle is over (false).</summary>
    bool RunToMenu(float maxSeconds = 120f)
    {
        for (float t = 0f; t < maxSeconds; t += Frame)
        {
            if (Ended)
            {
                return false;
            }
            if (menu.IsActive)
            {
                return true;
            }
            EngineLoop.Tick(Frame);
        }
        throw new Exception("battle stuck: " + BattleMsgPanel.GetInstance().msgText.text);
    }

    static bool RunUntilText(string text)
    {
        for (float t = 0f; t < 20f; t += Frame)
        {
            if (BattleMsgPanel.GetInstance() != null && BattleMsgPanel.GetInstance().msgText.text.Contains(text))
            {
                return true;
            }
            EngineLoop.Tick(Frame);
        }
        return false;
    }

    /// <summary>Main menu → option (by moving the cursor) → a command (the first one) → first target.</summary>
    void Choose(string option, int command = 0)
    {
        int index = Array.IndexOf(BattleMenuPanel.MainOptions, option);
        while (menu.cursor != index)
        {
            Press(Pad.arrowDownBtn);
        }
        Battler unit = menu.battler;
        Press(Pad.aBtn);
        for (int i = 0; i < command; i++)
        {
            Press(Pad.arrowDownBtn);
        }
        while (menu.IsActive && menu.battler == unit)
        {
            Press(Pad.aBtn);
        }
    }

    // ---------- battle flow ----------

    [Fact]
    public void OneActorBeatsOneEnemy_ThroughTheMenu()
    {
        NewParty(3, true);
        StartBattle("EG_10003", true);
        int goldBefore = SaveManager.GetSavePlayer().gold;
        int expBefore = actor.exp;
        Dictionary<int, int[]> speedsByTurn = new Dictionary<int, int[]>();

        Assert.True(RunToMenu());
        // enemies shown before the first command
        Assert.True(Enemy.gameObject.activeSelf);
        Assert.Same(bm.battlers.First(b => b.battlerTeam == BattlerTeam.Player), menu.battler);
        Assert.Equal(BattleMenuPanel.MainOptions, menu.options);
        Battler enemy = Enemy;
        Battler player = menu.battler;
        string enemyKey = BattleUnitId.KeyOf(enemy);

        int rounds = 0;
        do
        {
            Choose("攻击");
            // the round runs with the speeds rolled when it started
            speedsByTurn[bm.turnNum] = new[] { player.speed, enemy.speed };
            rounds++;
        } while (RunToMenu() && rounds < 20);
        EngineLoop.Tick(Frame);

        Assert.True(Ended);
        Assert.True(rounds >= 2, "the enemy should survive the first hit");
        Assert.True(bm.turnNum >= 2);
        // every round: actions in speed order (equal speeds keep the player first)
        foreach (IGrouping<int, BattleEvent> turn in BattleEventLog.Events.Where(e => e.kind == BattleEventKind.Act).GroupBy(e => e.turn))
        {
            // (an ambush round has no player command and no recorded speeds)
            if (!speedsByTurn.TryGetValue(turn.Key, out int[] speeds))
            {
                continue;
            }
            List<int> order = turn.Select(e => e.fromUnit.StartsWith("P:") ? speeds[0] : speeds[1]).ToList();
            for (int i = 1; i < order.Count; i++)
            {
                Assert.True(order[i - 1] >= order[i], "turn " + turn.Key + " acted out of speed order");
            }
        }
        Assert.True(enemy.GetHp() <= 0);
        Assert.False(enemy.gameObject.activeSelf);
        Assert.Contains(BattleEventLog.Events, e => e.kind == BattleEventKind.Death && e.toUnit == enemyKey);
        // OnBattleEnd(win): callback, exp and gold into the save
        Assert.True(won);
        Assert.False(lost);
        Assert.True(BattleResult.isWin);
        Assert.Equal(35, BattleResult.exp);
        Assert.Equal(expBefore + 35, actor.exp);
        Assert.Equal(goldBefore + 40, SaveManager.GetSavePlayer().gold);
        Assert.Equal(1, SaveManager.GetSavePlayer().killedEnmeyNum);
        Assert.Null(BattleParam.onWinBattleAction);
        Assert.False(BattleParam.banEscape);
        Assert.Null(BattleManager.GetInstance());
    }

    [Fact]
    public void LostBattle_RunsOnLoseAndPaysNothing()
    {
        NewParty(1, true);
        actor.hp = 1;
        StartBattle("EG_10001", true);
        int goldBefore = SaveManager.GetSavePlayer().gold;

        int rounds = 0;
        while (RunToMenu() && rounds++ < 30)
        {
            Choose("其他");
        }

        Assert.True(Ended);
        Assert.True(lost);
        Assert.False(won);
        Assert.False(BattleResult.isWin);
        Assert.False(BattleResult.isAlive);
        Assert.Equal(0, actor.hp);
        Assert.Equal(0, actor.exp);
        Assert.Equal(goldBefore, SaveManager.GetSavePlayer().gold);

        // nobody stands: the next encounter ends lost at once, no command asked
        lost = false;
        StartBattle("EG_10001", true);
        Assert.False(RunToMenu(5f));
        Assert.True(lost);
        Assert.False(BattleResult.isAlive);
        Assert.DoesNotContain(BattleEventLog.Events, e => e.kind == BattleEventKind.Act);
    }

    [Fact]
    public void Escape_EndsWhenAllowed_RefusedWithBanEscape()
    {
        NewParty(10, true);
        StartBattle("EG_10001", true);
        for (int i = 0; i < 3; i++)
        {
            Assert.True(RunToMenu());
            Choose("逃跑");
            Assert.True(RunUntilText("被怪物包围了！"));
            Assert.False(Ended);
        }
        Assert.True(bm.turnNum >= 3);

        // a fresh encounter that allows escape
        EngineLoop.Reset();
        won = lost = false;
        NewParty(10, true);
        int expBefore = actor.exp;
        StartBattle("EG_10001", false);
        int rounds = 0;
        while (RunToMenu() && rounds++ < 10)
        {
            Choose("逃跑");
        }
        Assert.True(Ended);
        Assert.False(won);
        // not a win: OnBattleEnd(alive, lost) runs the lose callback
        Assert.True(lost);
        Assert.True(BattleResult.isAlive);
        Assert.False(BattleResult.isWin);
        Assert.Equal(expBefore, actor.exp);
    }

    /// <summary>Defends round after round until a part of the tank breaks; the battle's messages in order.</summary>
    List<string> DefendUntilAPartBreaks(TankStat tank)
    {
        List<string> texts = new List<string>();
        for (int rounds = 0; rounds < 30 && RunToMenu() && !tank.hideSps.Exists(h => h.GetTankEquipSituation() == TankEquipSituation.Broken); rounds++)
        {
            Choose("其他");
            for (int f = 0; f < 3000 && !menu.IsActive; f++)
            {
                EngineLoop.Tick(Frame);
                string text = BattleMsgPanel.GetInstance().msgText.text;
                if (texts.Count == 0 || texts[texts.Count - 1] != text) texts.Add(text);
            }
        }
        return texts;
    }

    [Fact]
    public void TankHitThroughItsArmour_PartDamagedThenBroken_StaysBrokenNextBattle()
    {
        // a soldier in a tank with its armour used up, only the machine gun mounted
        NewParty(1, false, "soldier1");
        TankStat tank = new TankStat("no5", false);
        tank.sp = 0;
        tank.holes[0] = tank.computer[0] = tank.engine[0] = null;
        SaveManager.GetSavePlayer().tanks.Add(tank);
        actor.tankId = tank.id;
        StartBattle("EG_20002", false);

        List<string> texts = DefendUntilAPartBreaks(tank);
        TankEquipHideSp part = tank.hideSps.Find(h => h.GetTankEquipSituation() == TankEquipSituation.Broken);
        Assert.NotNull(part);
        Assert.True(part.preHitTehp > part.tebroken);
        string brokenMsg = part.GetMsgStr();
        int damagedAt = texts.FindIndex(t => t.Contains(brokenMsg.Replace("被破坏了", "受损了")));
        Assert.InRange(damagedAt, 0, texts.FindIndex(t => t.Contains(brokenMsg)) - 1);
        ItemInstance item = part.itemInstance;
        while (!Ended && RunToMenu())
        {
            Choose("逃跑");
        }

        // kept in the save: the next battle starts with that part broken (a broken chassis leaves the tank behind)
        StartBattle("EG_20002", false);
        Assert.True(RunToMenu());
        Assert.Equal(TankEquipSituation.Broken, item != null ? item.tankSituation : tank.tankSituation);
        if (item != null) Assert.Equal(0, tank.hideSps.Find(h => h.itemInstance == item).tehp);
        else Assert.Null(Unit(actor).tankStat);
    }

    [Fact]
    public void SpecBattle_OneCatalogueAndOneCustomUnit_StartedByOneCall()
    {
        NewParty(10, true);
        BattleParam.onWinBattleAction = () => won = true;
        // "" is no spec: nothing starts
        Assert.False(gm.OnBattleForSpec(""));
        Assert.False(gm.BattleSceneBusy());
        BattleSpec spec = BattleSpec.New()
            .Add("en_0001", 1)
            .AddCustom("沙虫", 30, 14, 2, 4, new List<string> { "worm_0", "worm_1" }, -2f, -1f);
        spec.isBoss = true;
        Assert.True(gm.OnBattleForSpec(spec.ToJson()));
        Assert.True(BattleParam.isBoss);
        bm = TestEnv.LoadBattleScene();
        menu = BattleMenuPanel.GetInstance();

        Assert.True(RunToMenu());
        List<Battler> enemies = bm.battlers.Where(b => b.battlerTeam == BattlerTeam.Enemy).ToList();
        Assert.Equal(2, enemies.Count);
        Assert.Equal("en_0001", enemies[0].id);
        Assert.Equal(1, enemies[0].legendLevel);
        Assert.Equal(80, enemies[0].enemyHpMax);
        Assert.Equal("沙虫", enemies[1].GetBattlerName());
        Assert.Equal(30, enemies[1].enemyHp);
        Assert.Equal(14, enemies[1].GetEnemyAtk());
        Assert.Equal("worm_0", enemies[1].GetComponent<SpriteRenderer>().sprite.name);
        Assert.Equal(new Vector3(-2f, -1f, 0f), enemies[1].transform.localPosition);
        Assert.All(enemies, b => Assert.True(b.gameObject.activeSelf));

        int rounds = 0;
        do
        {
            Choose("攻击");
        } while (RunToMenu() && rounds++ < 30);
        Assert.True(won);
        // the spec's group and its custom row go with the battle
        Assert.False(DataUtil.enemyConfigDic.ContainsKey(enemies[1].id));
    }

    [Fact]
    public void SpecWithACatalogueEnemyWithoutConfig_StartsNothing()
    {
        NewParty(10, true);
        Assert.False(gm.OnBattleForSpec(BattleSpec.New().Add("en_0001", 1).Add("en_9999", 1).ToJson()));
        Assert.False(gm.BattleSceneBusy());
        Assert.False(gm.isPause);
    }

    // ---------- one test per command kind ----------

    Battler Unit(ActorStat a)
    {
        return bm.battlers.First(b => b.actorStat == a);
    }

    List<BattleEvent> Hits(Battler from)
    {
        return BattleEventLog.Events.Where(e => e.kind == BattleEventKind.Damage && e.fromUnit == BattleUnitId.KeyOf(from)).ToList();
    }

    /// <summary>Main menu → option with an empty page: a tip, and the menu stays on the same unit.</summary>
    void ChooseEmpty(string option, string tip)
    {
        Battler unit = menu.battler;
        while (menu.cursor != Array.IndexOf(BattleMenuPanel.MainOptions, option))
        {
            Press(Pad.arrowDownBtn);
        }
        Press(Pad.aBtn);
        Assert.Contains(tip, BattleMsgPanel.GetInstance().msgText.text);
        Assert.Same(unit, menu.battler);
        Assert.Equal(BattleMenuPanel.MainOptions, menu.options);
    }

    [Fact]
    public void Item_RecoveryCapsuleHealsByItsValueAndIsUsedUp()
    {
        NewParty(10, true);
        actor.hp = 49;
        SaveManager.GetSavePlayer().items.Add(new ItemInstance("it_0001", 2, false));
        StartBattle("EG_10001", true);

        Assert.True(RunToMenu());
        Choose("道具");
        Assert.True(RunUntilText("恢复了50点HP"));
        Assert.Equal(99, actor.hp);
        Assert.Equal(1, SaveManager.GetSavePlayer().items.Single(i => i.id == "it_0001").num);

        Assert.True(RunToMenu());
        actor.hp = actor.GetHpMax() - 20;
        Choose("道具");
        Assert.True(RunUntilText("恢复了20点HP"));
        Assert.Equal(actor.GetHpMax(), actor.hp);
        Assert.DoesNotContain(SaveManager.GetSavePlayer().items, i => i.id == "it_0001");
        Assert.True(RunToMenu());
        ChooseEmpty("道具", "没有可以使用的道具");
    }

    [Fact]
    public void Skills_SnipeFiresTheWeaponAndChargeRaisesTheNextHit()
    {
        NewParty(3, true);
        actor.equiped[0].affixId = BuffID.affix_poshi;
        ActorStat soldier = new ActorStat("soldier1", 5);
        soldier.equiped[0] = new ItemInstance("wp_0001", 1, false);
        SaveManager.GetSavePlayer().actors.Add(soldier);
        SaveManager.GetSavePlayer().gameDifficulty = 1;
        StartBattle("EG_20002", true);
        Assert.True(RunToMenu());
        Battler hunter = Unit(actor);
        Battler fighter = Unit(soldier);

        // 狙击（步行）：用手枪打出去，次数 -1；蓄力：挂上 jiang（强度 = 特技等级），次数 -1
        Choose("特技");
        Choose("特技");
        Assert.True(RunToMenu());
        Assert.Equal(2, actor.GetSkillInstance("hunter_0002").useTimesLeft);
        Assert.Single(Hits(hunter));
        Assert.Contains(BattleEventLog.Events, e => e.kind == BattleEventKind.Buff && e.note == BuffID.juji && e.toUnit == BattleUnitId.KeyOf(hunter));
        // 手枪的词条（破势）只在这一枪挂在猎人身上
        Assert.Contains(BattleEventLog.Events, e => e.kind == BattleEventKind.Buff && e.note == BuffID.affix_poshi && e.toUnit == BattleUnitId.KeyOf(hunter));
        Assert.Null(hunter.GetBuffNum(BuffID.affix_poshi));
        Assert.Equal(1, soldier.GetSkillInstance("soldier_0002").useTimesLeft);
        Assert.Equal(1, fighter.GetBuffNum(BuffID.jiang).intensity);
        Assert.Empty(Hits(fighter));

        // 下一次打击按 soldier_0002 的数值 +50%，用掉 jiang
        Choose("其他");
        Choose("攻击");
        Assert.True(RunToMenu());
        Assert.Null(fighter.GetBuffNum(BuffID.jiang));
        int atk = soldier.GetAtkByIndex(0) - Enemy.GetDef() / 2;
        Assert.True(Hits(fighter).Single().value >= (int)((int)(atk * 0.9f) * 1.5f), "charged hit " + Hits(fighter).Single().value);
    }

    [Fact]
    public void BareHandsAndKnife_HitThroughTheNearAttack()
    {
        NewParty(5, false);
        ActorStat soldier = new ActorStat("soldier1", 5);
        soldier.equiped[0] = new ItemInstance("wp_0002", 1, false);
        SaveManager.GetSavePlayer().actors.Add(soldier);
        StartBattle("EG_20002", true);

        Assert.True(RunToMenu());
        Choose("攻击");
        Choose("攻击");
        Assert.True(RunToMenu());
        BattleEvent fist = Hits(Unit(actor)).Single();
        BattleEvent knife = Hits(Unit(soldier)).Single();
        Assert.True(fist.value > 0 && knife.value > fist.value, fist.value + " / " + knife.value);
        Assert.Equal(Enemy.enemyHpMax - fist.value - knife.value, Enemy.enemyHp);
        Assert.Null(Unit(soldier).transform.Find("holdWeapon"));
    }

    [Fact]
    public void Shells_AreUsedUpByFiring()
    {
        NewParty(5, false);
        TankStat tank = new TankStat("no5", false);
        tank.ammos.Add(new ItemInstance("am_0003", 2, false));
        SaveManager.GetSavePlayer().tanks.Add(tank);
        actor.tankId = tank.id;
        StartBattle("EG_20002", true);

        Assert.True(RunToMenu());
        Choose("炮弹");
        Assert.True(RunToMenu());
        Assert.Equal(1, tank.ammos.Single().num);
        Assert.Equal(DamageType.Fire.ToString(), Hits(Unit(actor)).Single().note);
        Choose("炮弹");
        Assert.True(RunToMenu());
        Assert.Empty(tank.ammos);
        ChooseEmpty("炮弹", "没有可以使用的炮弹");
    }

    [Fact]
    public void Cover_DrawsTheEnemysHits()
    {
        NewParty(10, false);
        ActorStat soldier = new ActorStat("soldier1", 10);
        SaveManager.GetSavePlayer().actors.Add(soldier);
        StartBattle("EG_10001", true);
        Assert.True(RunToMenu());
        Battler enemy = Enemy;

        for (int round = 0; round < 12; round++)
        {
            Choose("其他");
            Choose("其他", 1);
            Assert.True(RunToMenu());
        }
        List<BattleEvent> hits = Hits(enemy);
        Assert.True(hits.Count >= 8, "enemy hits " + hits.Count);
        Assert.True(hits.Count(e => e.toUnit == BattleUnitId.KeyOf(Unit(soldier))) >= hits.Count - 2,
            string.Join(",", hits.Select(e => e.toUnit)));
    }

    [Fact]
    public void Cover_AFallenCovererCoversNobody_TheNextHitGoesToTheLiving()
    {
        NewParty(10, false);
        ActorStat soldier = new ActorStat("soldier1", 10);
        soldier.hp = 1;
        SaveManager.GetSavePlayer().actors.Add(soldier);
        StartBattle("EG_10001", true);
        Assert.True(RunToMenu());
        for (int round = 0; round < 10 && soldier.hp > 0; round++)
        {
            Choose("其他");
            Choose("其他", 1);
            Assert.True(RunToMenu());
        }
        Assert.Equal(0, soldier.hp);

        // the fallen soldier keeps its cover buff: the enemy's next hit goes to the hunter and the turn ends
        int turn = bm.turnNum;
        Choose("其他");
        Assert.True(RunToMenu());
        Assert.True(bm.turnNum > turn);
        Assert.Contains(Hits(Enemy), e => e.toUnit == BattleUnitId.KeyOf(Unit(actor)));
    }

    // ---------- rules the flow rests on ----------

    [Fact]
    public void IdlePlayer_IsAutoConfirmedAfterTimeout_AndCancelReopensTheLastUnit()
    {
        NewParty(5, true);
        SaveManager.GetSavePlayer().actors.Add(new ActorStat("soldier1", 5));
        StartBattle("EG_10001", true);
        Assert.True(RunToMenu());
        Battler first = menu.battler;

        // B on the main menu of the second unit takes back the first unit's command
        Choose("其他");
        Assert.True(menu.IsActive);
        Assert.NotSame(first, menu.battler);
        Press(Pad.bBtn);
        Assert.Same(first, menu.battler);

        // nobody presses anything: after 40 s the unit attacks on its own, then the next one
        int actsBefore = BattleEventLog.Events.Count(e => e.kind == BattleEventKind.Act);
        EngineLoop.RunFor(36f);
        Assert.True(menu.IsActive);
        Assert.Same(first, menu.battler);
        EngineLoop.RunFor(5f);
        Assert.NotSame(first, menu.battler);
        EngineLoop.RunFor(41f);
        Assert.True(BattleEventLog.Events.Count(e => e.kind == BattleEventKind.Act) > actsBefore || Ended);
        Assert.Contains(BattleEventLog.Events, e => e.kind == BattleEventKind.Act && e.fromUnit == BattleUnitId.KeyOf(first) && e.note.StartsWith("HumanWeapon"));
    }

    [Fact]
    public void QuitMidBattle_SameEncounterResumesAtTheSavedTurnAndHp()
    {
        NewParty(3, true);
        StartBattle("EG_10003", true);
        Assert.True(RunToMenu());
        Choose("攻击");
        Assert.True(RunToMenu());
        int hp = Enemy.enemyHp;
        int turn = bm.turnNum;
        Assert.True(hp < Enemy.enemyHpMax);
        AutoSaveController.FlushOnQuit();

        // the game starts again (same save) and meets the same group
        EngineLoop.Reset();
        gm = new GameObject("GameManager").AddComponent<GameManager>();
        StartBattle("EG_10003", true);
        Assert.True(RunToMenu());
        Assert.Equal(hp, Enemy.enemyHp);
        Assert.Equal(turn, bm.turnNum);
        // used once; a battle that ends leaves nothing to resume
        Assert.False(BattleSnapshotFeature.HasPending);
        bm.OnBattleEnd(true, false);
        AutoSaveController.FlushOnQuit();
        Assert.False(BattleSnapshotFeature.HasPending);
    }

    // ---------- team battle and PVP: two players through the server stand-in ----------

    /// <summary>
    /// One player as the boot makes it: NetManager logged in to the server stand-in, an online save with a hunter
    /// (and a soldier), the GameManager and the joystick; the battle scene's objects are built when the game asks
    /// for the scene. The second player runs in its own copy of the game and the engine (Pair), as a second
    /// process would: the game keeps its state in statics and runs battles on one engine loop, so the two players
    /// share nothing but the server.
    /// </summary>
    public sealed class TeamSide
    {
        readonly GameManager gm;
        readonly SynchronizationContext ctx;
        bool sceneBuilt;
        public readonly long AccountId;
        /// <summary>Every text the battle message panel showed.</summary>
        public readonly List<string> Texts = new List<string>();

        public TeamSide(string name, int port, int level, int actors, bool ownEngine)
        {
            if (ownEngine)
            {
                EngineLoop.Reset();
            }
            ctx = SynchronizationContext.Current;
            UnityEngine.Random.InitState(level * 7919 + name.Length);
            NetManager net = new GameObject("NetManager").AddComponent<NetManager>();
            net.ServerHost = "127.0.0.1";
            net.ServerPort = port;
            var login = net.LoginAsync(name);
            EngineLoop.RunUntil(() => login.IsCompleted, 10f);
            AccountId = login.Result.accountId;
            SaveManager.BindOnlineAccount(AccountId);
            SaveManager.New(-1);
            SavePlayer sp = SaveManager.GetSavePlayer();
            foreach (string id in new[] { "main1", "soldier1" }.Take(actors))
            {
                ActorStat actor = new ActorStat(id, level);
                actor.equiped[0] = new ItemInstance("wp_0001", 1, false);
                sp.actors.Add(actor);
            }
            SaveManager.EnterOnlineCloud(sp);
            gm = new GameObject("GameManager").AddComponent<GameManager>();
        }

        public void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(ctx);
            EngineLoop.Tick(1f / 30f);
            if (gm.BattleSceneBusy() && !sceneBuilt)
            {
                sceneBuilt = true;
                LoadBattleScene();
            }
            sceneBuilt &= gm.BattleSceneBusy();
            string text = BattleMsgPanel.GetInstance() != null ? BattleMsgPanel.GetInstance().msgText.text : null;
            if (!string.IsNullOrEmpty(text) && (Texts.Count == 0 || Texts[Texts.Count - 1] != text))
            {
                Texts.Add(text);
            }
        }

        public void JoinRoom(string room) { TeamBattleClient.JoinRoom(room); }
        public void LeaveRoom() { TeamBattleClient.LeaveRoom(); }
        /// <summary>The link to the server breaks (the server tells the room "drop").</summary>
        public void Drop() { NetManager.Instance.Client.ForceClose(); }
        public void Challenge(bool friendly) { TeamBattleClient.Challenge(friendly); }
        public bool RoomReady { get { return TeamBattleClient.RoomConfirmed && TeamBattleClient.RemoteAccountId != 0; } }
        public long Mate { get { return TeamBattleClient.RemoteAccountId; } }
        public bool InBattle { get { return gm.BattleSceneBusy(); } }
        public bool MapPaused { get { return gm.isPause; } }
        public bool MenuActive { get { return BattleMenuPanel.GetInstance() != null && BattleMenuPanel.GetInstance().IsActive; } }
        public string MenuUnit { get { return TeamBattleClient.UnitRef(BattleMenuPanel.GetInstance().battler); } }
        public string Commanded { get { return string.Join(" ", BattleManager.GetInstance().commandingBattlers.Select(e => TeamBattleClient.UnitRef(e.battler))); } }
        public bool Won { get { return BattleResult.isWin; } }
        public bool Pvp { get { return BattleRules.PvpMode || BattleRules.Friendly; } }
        public int Exp { get { return SaveManager.GetSavePlayer().actors[0].exp; } }
        public int Hp { get { return SaveManager.GetSavePlayer().actors[0].hp; } }
        public string Aside { get { return AsidePanel.GetInstance().gameObject.activeSelf ? AsidePanel.GetInstance().GetComponentInChildren<UnityEngine.UI.Text>(true).text : null; } }
        public string[] DropIds { get { return BattleResult.items.Where(i => i.instanceId != null && i.instanceId.StartsWith("S")).Select(i => i.instanceId).ToArray(); } }
        public string Bag { get { return string.Join(",", SaveManager.GetSavePlayer().items.Select(i => i.id + "x" + i.num)); } }

        /// <summary>Three recovery capsules in the bag, the hunter in a tank, with two pistols (their own instance ids and affixes).</summary>
        public void Stock()
        {
            SavePlayer sp = SaveManager.GetSavePlayer();
            sp.items.Add(new ItemInstance("it_0001", 3, false));
            sp.actors[0].equiped[0] = new ItemInstance("wp_0001", 1) { affixId = BuffID.affix_yuqiang };
            sp.actors[0].equiped[1] = new ItemInstance("wp_0001", 1) { affixId = BuffID.bashouluanwu, affixStar = 2 };
            TankStat tank = new TankStat("no5", false);
            sp.tanks.Add(tank);
            sp.actors[0].tankId = tank.id;
        }

        /// <summary>The map's encounter (storySolo: a story battle the actor fights alone).</summary>
        public void Encounter(string group, bool storySolo = false)
        {
            BattleParam.storySoloActorId = storySolo ? "main1" : null;
            gm.OnBattleForEnemyGroup(RuntimeEnemyGroup.Build(group));
        }

        /// <summary>Units of one side in the battle, as both players name them.</summary>
        public string Units(bool enemy)
        {
            return string.Join(" ", BattleManager.GetInstance().battlers.Where(b => (b.battlerTeam == BattlerTeam.Enemy) == enemy).Select(TeamBattleClient.UnitRef).OrderBy(x => x));
        }

        /// <summary>Every unit's hp, tank sp and buffs.</summary>
        public string State()
        {
            return string.Join(";", BattleManager.GetInstance().battlers.Select(b => TeamBattleClient.UnitRef(b) + "=" + b.GetHp()
                + (b.tankStat != null ? "/" + b.tankStat.sp : "") + "[" + string.Join(",", b.battleBuffDic.OrderBy(p => p.Key)
                .Select(p => p.Key + ":" + p.Value.turnLeft + ":" + p.Value.intensity)) + "]").OrderBy(x => x));
        }

        /// <summary>The actions of the players' units in this battle: turn, who, first target, command.</summary>
        public string Acts()
        {
            return string.Join("\n", BattleEventLog.Events.Where(e => e.kind == BattleEventKind.Act && !e.fromUnit.StartsWith("E:"))
                .Select(e => e.turn + " " + Ref(e.fromUnit) + " > " + Ref(e.toUnit) + " " + e.note));
        }

        string Ref(string key)
        {
            return key.StartsWith("P:") ? AccountId + ":" + key.Substring(2) : key.StartsWith("R:") ? key.Substring(2) : key;
        }

        /// <summary>Main menu → option → command (the first, or pick steps down) → first target, with this player's joystick (上下车: the option alone).</summary>
        public void Choose(string option, int pick = 0)
        {
            BattleMenuPanel menu = BattleMenuPanel.GetInstance();
            int index = Array.IndexOf(BattleMenuPanel.MainOptions, option);
            while (menu.cursor != index)
            {
                Press(Pad.arrowDownBtn);
            }
            Battler unit = menu.battler;
            Press(Pad.aBtn);
            for (int i = 0; i < pick; i++)
            {
                Press(Pad.arrowDownBtn);
            }
            while (option != "上下车" && menu.IsActive && menu.battler == unit)
            {
                Press(Pad.aBtn);
            }
        }

        /// <summary>Presses Confirm on the kick notice, if it is up.</summary>
        public bool ConfirmKick()
        {
            GameObject notice = GameObject.Find("KickNoticeCanvas");
            notice?.transform.Find("Box/Confirm").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            return notice != null;
        }

        public void PressA() { Press(Pad.aBtn); }
        public void PressB() { Press(Pad.bBtn); }
    }

    sealed class ClientLoadContext : AssemblyLoadContext
    {
        static readonly string[] Own = { "Assembly-CSharp", "UnityEngine", "ILRuntime", "Assembly-CSharp.Tests" };

        protected override Assembly Load(AssemblyName name)
        {
            return Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
        }
    }

    TeamSide host;
    dynamic mate;

    /// <summary>alice here and bob in his own copy of the game, both logged in and in room r1.</summary>
    void Pair(int level, int actors = 1)
    {
        host = new TeamSide("alice", env.Server.Port, level, actors, false);
        mate = NewSide("bob", level, actors);
        host.JoinRoom("r1");
        mate.JoinRoom("r1");
        Assert.True(RunBoth(() => host.RoomReady && mate.RoomReady));
        Assert.Equal((long)mate.AccountId, host.Mate);
    }

    /// <summary>A player in its own copy of the game and the engine, logged in.</summary>
    dynamic NewSide(string name, int level, int actors)
    {
        Assembly copy = new ClientLoadContext().LoadFromAssemblyName(new AssemblyName("Assembly-CSharp.Tests"));
        return Activator.CreateInstance(copy.GetType(typeof(TeamSide).FullName), name, env.Server.Port, level, actors, true);
    }

    /// <summary>Frames of both players in turn until cond holds (real time limit: the server is a real socket).</summary>
    bool RunBoth(Func<bool> cond, float seconds = 20f, bool mateToo = true)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            Thread.Sleep(1);
            host.Frame();
            if (mateToo)
            {
                mate.Frame();
            }
        }
        return true;
    }

    /// <summary>Plays the battle with "攻击" on whichever menu asks; whenever the mate commands, both sides show the same state.</summary>
    int PlayBoth(List<string> hostStates)
    {
        int windows = 0;
        while (RunBoth(() => !host.InBattle || host.MenuActive || (bool)mate.MenuActive, 60f) && host.InBattle && windows < 60)
        {
            if (host.MenuActive)
            {
                host.Choose("攻击");
                continue;
            }
            Assert.Equal(host.State(), (string)mate.State());
            hostStates.Add(host.State());
            mate.Choose("攻击");
            windows++;
        }
        Assert.True(RunBoth(() => !host.InBattle && !(bool)mate.InBattle, 30f));
        return windows;
    }

    [Fact]
    public void TeamBattle_MateJoinsTheHostsBattle_CommandsItsUnits_MirrorsEveryAct()
    {
        Pair(5, 2);
        int hostExp = host.Exp, mateExp = mate.Exp;
        host.Encounter("EG_20002");
        Assert.True(RunBoth(() => host.InBattle && (bool)mate.InBattle && host.MenuActive && (bool)mate.MenuActive));

        // alice's battle holds bob's team on the player side; bob's mirror holds the same units
        string a = host.AccountId + ":", b = mate.AccountId + ":";
        string players = a + "main1 " + a + "soldier1 " + b + "main1 " + b + "soldier1";
        Assert.Equal(players, host.Units(false));
        Assert.Equal(players, (string)mate.Units(false));
        Assert.Equal("E:boss_0001#0", (string)mate.Units(true));

        // bob commands his hunter while alice is still choosing, then takes it back from his soldier's menu
        mate.Choose("攻击");
        Assert.Equal(b + "soldier1", (string)mate.MenuUnit);
        Assert.True(RunBoth(() => host.Commanded == b + "main1"));
        mate.PressB();
        Assert.Equal(b + "main1", (string)mate.MenuUnit);
        Assert.True(RunBoth(() => host.Commanded == ""));

        var states = new List<string>();
        int windows = PlayBoth(states);
        Assert.True(states.Distinct().Count() >= 2, "turns commanded by the mate: " + windows);

        // the same ending on both sides: the mate's battle ended through OnBattleEnd with the host's result
        Assert.True(host.Won);
        Assert.True((bool)mate.Won);
        Assert.True(host.Exp - hostExp > 0);
        Assert.Equal(host.Exp - hostExp, mate.Exp - mateExp);
        // every act of the players' units replayed on the mate: same unit, same command, same target
        string acts = host.Acts();
        Assert.Contains(mate.AccountId + ":main1 > E:boss_0001#0 HumanWeapon:wp_0001", acts);
        Assert.Equal(acts, (string)mate.Acts());
        // drops rolled by the server for each member of the room, each into its own bag
        GameServer.OnlineOps.Run run = GameServer.OnlineOps.For(env.Server).Runs.Values.Single();
        Assert.Equal(run.shares[host.AccountId].Select(d => d.instanceId), host.DropIds);
        Assert.Equal(run.shares[(long)mate.AccountId].Select(d => d.instanceId), (string[])mate.DropIds);
        Assert.NotEmpty(host.DropIds);
        Assert.Empty(host.DropIds.Intersect((string[])mate.DropIds));
    }

    [Fact]
    public void FriendlyPvp_EachFightsTheOthersTeam_BothRollBack()
    {
        Pair(5);
        int hostHp = host.Hp, mateHp = mate.Hp;
        // alice's gun hits monsters harder (affix_yuqiang); bob is no monster
        SaveManager.GetSavePlayer().actors[0].equiped[0].affixId = BuffID.affix_yuqiang;
        // the challenge: bob answers with his team, each enters with the other's team as the enemy
        host.Challenge(true);
        Assert.True(RunBoth(() => host.InBattle && (bool)mate.InBattle && host.MenuActive));
        string alice = host.AccountId + ":main1", bob = mate.AccountId + ":main1";
        Assert.Equal(alice, host.Units(false));
        Assert.Equal(bob, host.Units(true));
        Assert.True(RunBoth(() => (string)mate.Units(false) == bob && (string)mate.Units(true) == alice));
        // bob's unit faces alice's team where it was placed: only its pictures are turned
        Battler foe = BattleManager.GetInstance().battlers.Single(b => b.battlerTeam == BattlerTeam.Enemy);
        Assert.Equal(foe.startPos, foe.transform.position);
        Assert.True(foe.GetComponent<SpriteRenderer>().flipX);

        // alice commands her hunter, bob his (told by the host in turn), until one falls
        var states = new List<string>();
        Assert.True(PlayBoth(states) >= 2);
        Assert.Contains(states, st => !st.Contains(bob + "=" + mateHp + "["));
        Assert.Contains(alice + " > " + bob + " HumanWeapon:wp_0001", host.Acts());

        // the same ending seen from both sides; friendly: both teams as before, the next encounter is ordinary again
        Assert.NotEqual(host.Won, (bool)mate.Won);
        Assert.Equal(hostHp, host.Hp);
        Assert.Equal(mateHp, (int)mate.Hp);
        Assert.False(host.Pvp);
        Assert.False((bool)mate.Pvp);
    }

    void FightAlone()
    {
        while (RunBoth(() => !host.InBattle || host.MenuActive, 60f) && host.InBattle)
        {
            host.Choose("攻击");
        }
        Assert.False(host.InBattle);
    }

    [Fact]
    public void Gate_MateGone_NoSnapshot_MateBusy_HostFightsAlone()
    {
        Pair(8);
        // no ambush (its message would replace the gate's tip at once)
        UnityEngine.Random.InitState(1);
        host.Encounter("EG_10001");
        Assert.True(RunBoth(() => TeamBattleClient.RemoteWaitElapsed > 1f, 20f, mateToo: false));
        // bob leaves the room with alice's invite on its way: alice's gate stops waiting at once, bob ignores the invite
        mate.LeaveRoom();
        Assert.True(RunBoth(() => host.MenuActive));
        Assert.Contains(host.Texts, t => t.Contains("队友已离开本场，本场不再等他入场"));
        Assert.False((bool)mate.MapPaused);
        Assert.Equal(host.AccountId + ":main1", host.Units(false));
        FightAlone();

        // bob is back but his client does not answer (no hello, no snapshot): alice fights alone after 5 s
        mate.JoinRoom("r1");
        Assert.True(RunBoth(() => (bool)mate.RoomReady && !TeamBattleClient.MateGoneAway));
        UnityEngine.Random.InitState(1);
        host.Encounter("EG_10001");
        Assert.True(RunBoth(() => host.MenuActive, 20f, mateToo: false));
        Assert.Contains(host.Texts, t => t.Contains("没能等到队友的队伍数据，本场先由你独自迎战"));
        Assert.Equal(host.AccountId + ":main1", host.Units(false));
        // bob's frames run again: he took the invite and waited, alice's noJoin ends his wait with its reason
        Assert.True(RunBoth(() => (string)mate.Aside == "没能进入队友的战斗（等待超时）"));
        Assert.True((bool)mate.MapPaused);
        mate.PressA();
        Assert.False((bool)mate.MapPaused);
        Assert.False((bool)mate.InBattle);
        FightAlone();

        // bob is in a battle of his own: alice's encounter is rejected and closed before anyone acts
        mate.Encounter("EG_10001", true);
        Assert.True(RunBoth(() => (bool)mate.MenuActive));
        host.Encounter("EG_10001");
        Assert.True(RunBoth(() => !host.InBattle));
        Assert.False(host.Won);
        Assert.Equal("", host.Acts());
        Assert.True((bool)mate.InBattle);
        // bob wins his own battle: separate battles, separate server runs, bob's drops his own run's
        while (RunBoth(() => !(bool)mate.InBattle || (bool)mate.MenuActive, 60f) && (bool)mate.InBattle)
        {
            mate.Choose("攻击");
        }
        var runs = GameServer.OnlineOps.For(env.Server).Runs.Values;
        Assert.Empty(runs.SelectMany(r => r.joined.Keys));
        Assert.Equal(runs.Last(r => r.accountId == (long)mate.AccountId).shares[(long)mate.AccountId].Select(d => d.instanceId), (string[])mate.DropIds);
        Assert.NotEmpty((string[])mate.DropIds);

        // alice leaves the room with bob's answer (hello, snapshot) on its way: her gate injects no one, she fights alone
        UnityEngine.Random.InitState(1);
        host.Encounter("EG_10001");
        Assert.True(RunBoth(() => TeamBattleClient.RemoteWaitElapsed > 0f, 20f, mateToo: false));
        Stopwatch sw = Stopwatch.StartNew();
        while (!(bool)mate.MapPaused && sw.Elapsed.TotalSeconds < 20)
        {
            mate.Frame();
        }
        Thread.Sleep(300);
        host.LeaveRoom();
        Assert.True(RunBoth(() => host.MenuActive, 20f, mateToo: false));
        Assert.Equal(host.AccountId + ":main1", host.Units(false));
        Assert.Contains(host.Texts, t => t.Contains("队友已离开本场，本场不再等他入场"));
    }

    [Fact]
    public void Mate_UsesItsOwnCapsule_GetsOffItsTankThroughTheHost_HostDrops_MatesBattleEnds()
    {
        Pair(5);
        mate.Stock();
        int mateExp = mate.Exp;
        UnityEngine.Random.InitState(1);
        host.Encounter("EG_20002");
        Assert.True(RunBoth(() => host.MenuActive && (bool)mate.MenuActive));
        string b = mate.AccountId + ":main1";
        Func<string, bool> inTank = st => System.Text.RegularExpressions.Regex.IsMatch(st, b + @"=\d+/");
        Assert.True(inTank(host.State()) && inTank(mate.State()));

        // bob's 上下车 goes to alice, who takes his hunter off the tank; his mirror follows, then his menu reopens
        mate.Choose("上下车");
        Assert.False((bool)mate.MenuActive);
        Assert.True(RunBoth(() => (bool)mate.MenuActive));
        Assert.False(inTank(host.State()) || inTank(mate.State()));
        // bob's capsule, from his own bag, used in alice's battle and used up in his bag
        mate.Choose("道具");
        host.Choose("攻击");
        Assert.True(RunBoth(() => host.MenuActive && (bool)mate.MenuActive));
        Assert.Matches("1 " + b + " > .* HumanItem:it_0001", host.Acts());
        Assert.Equal("it_0001x2", (string)mate.Bag);
        // next turn he fires the second of his two pistols on foot, on both sides: its affix, not the first one's
        mate.Choose("攻击", 1);
        host.Choose("攻击");
        Assert.True(RunBoth(() => host.MenuActive && (bool)mate.MenuActive));
        Assert.Contains("2 " + b + " > E:boss_0001#0 HumanWeapon:wp_0001", host.Acts());
        Assert.Equal(host.Acts(), (string)mate.Acts());
        string[] affixes = BattleEventLog.Events.Where(e => e.kind == BattleEventKind.Buff && e.toUnit == "R:" + b).Select(e => e.note).ToArray();
        Assert.Contains(BuffID.bashouluanwu, affixes);
        Assert.DoesNotContain(BuffID.affix_yuqiang, affixes);

        // alice's link drops mid-battle: bob's mirrored battle ends without her rewards, his map goes on
        host.Drop();
        Assert.True(RunBoth(() => !(bool)mate.InBattle));
        Assert.False((bool)mate.Won);
        Assert.Equal(mateExp, (int)mate.Exp);
        Assert.False((bool)mate.MapPaused);
    }

    [Theory]
    [InlineData("drop")]
    [InlineData("kick")]
    [InlineData("hostLeaves")]
    public void MateLosesItsLinkOrHostLeaves_MatesMirrorEnds_HostWaitsOutThreeOfHisTimeOuts_ThenCommandsHisUnitAtOnce(string how)
    {
        Pair(5);
        int mateExp = mate.Exp;
        UnityEngine.Random.InitState(1);
        host.Encounter("EG_20002");
        Assert.True(RunBoth(() => host.MenuActive && (bool)mate.MenuActive));
        if (how == "hostLeaves")
        {
            host.LeaveRoom();
        }
        else if (how == "drop")
        {
            // the server loses bob's link
            lock (env.Server.Sync) env.Server.LoggedIn().Find(x => x.AccountId == (long)mate.AccountId).Close();
        }
        else
        {
            // bob's account logs in on another device; bob confirms the kick notice
            NewSide("bob", 5, 1);
            Assert.True(RunBoth(() => (bool)mate.ConfirmKick()));
        }
        // bob's mirrored battle ends without alice's rewards, his map goes on
        Assert.True(RunBoth(() => !(bool)mate.InBattle));
        Assert.False((bool)mate.MapPaused);
        Assert.Equal(mateExp, (int)mate.Exp);
        // turn by turn alice's hunter defends, then she waits out bob's (her own commands break no streak)
        var waits = new List<float>();
        while (waits.Count < 4)
        {
            host.Choose("其他");
            float from = Time.time;
            Assert.True(RunBoth(() => host.MenuActive || !host.InBattle, 60f, mateToo: false));
            Assert.True(host.InBattle);
            waits.Add(Time.time - from);
        }
        Assert.True(waits.Take(3).All(w => w > 40f) && waits[3] < 40f, string.Join(" ", waits));
    }
}
