using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static TestEnv;

// B1 battle flow: the test builds what the battle scene holds (BattleManager with its fields, the battler
// parent, the message and menu panels) and plays the battle with the joystick as the player does.
[Collection("Engine")]
public class BattleFlowTests : IDisposable
{
    const float Frame = 1f / 30f;

    readonly TestEnv env = new TestEnv(server: false);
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

    // ---------- B1 ----------

    [Fact]
    public void B1_OneActorBeatsOneEnemy_ThroughTheMenu()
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
    public void B1_LostBattle_RunsOnLoseAndPaysNothing()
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
    public void B1_Escape_EndsWhenAllowed_RefusedWithBanEscape()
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
    public void B5_SpecBattle_OneCatalogueAndOneCustomUnit_StartedByOneCall()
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
}
