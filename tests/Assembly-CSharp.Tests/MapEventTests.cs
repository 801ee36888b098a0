/*
 * Runs map events end to end against a freshly written save slot. The constructor writes slot 0
 * with one actor on town_01 at cell (0.5, 0.5), loads it back, builds the scene root and enters
 * the map. Each fact places event objects under that root with Place and ticks once so their Start
 * runs. It then triggers them with Press and advances time with EngineLoop. Assertions read the
 * save (event stats, actors, items, tanks), the GameManager pause and battle flags, and the text
 * of the aside and choice panels. State lives in SaveManager and static panel and battle
 * singletons, so the class runs in the Engine collection and tears its TestEnv down after every
 * fact.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static TestEnv;

// Map events on a save made through SaveManager, entered the way the boot enters the map; each
// event runs as the player triggers it (A in front of it, or stepping on it) and the panels are answered
// with the joystick.
[Collection("Engine")]
public class MapEventTests : IDisposable
{
    /// <summary>
    /// The step passed to every Tick and RunFor, so durations such as 0.5f are run as frames of
    /// this length.
    /// </summary>
    const float Frame = 1f / 30f;
    /// <summary>
    /// Scene id written into the save; also the prefix of map-scoped event stat keys, built as Map
    /// + "_" + object name, e.g. "town_01_Mine01".
    /// </summary>
    const string Map = "town_01";

    /// <summary>
    /// xUnit builds a new instance of the class for each fact, so each fact gets its own
    /// environment, disposed in Dispose.
    /// </summary>
    readonly TestEnv env = new TestEnv(server: false);
    /// <summary>
    /// Stands in for the map scene's root: Place parents every event under it, and the lift fact
    /// checks it goes inactive once the player leaves for another scene.
    /// </summary>
    readonly GameObject root;
    readonly GameManager gm;

    /// <summary>
    /// The order matters: the slot must be saved and loaded before EnterMap, and the root named Map
    /// must exist before it, since the first fact checks gm.gameSceneRoot is this object and the
    /// player stands on the saved cell.
    /// </summary>
    public MapEventTests()
    {
        SaveManager.New(0);
        // The only actor; later facts read it as Save.actors[0], and the mines take their damage
        // from its hp.
        SaveManager.GetSavePlayer().actors.Add(new ActorStat("main1", 1));
        SaveManager.GetSavePlayer().locId = Map;
        SaveManager.GetSavePlayer().locX = 0.5f;
        SaveManager.GetSavePlayer().locY = 0.5f;
        // Saving and loading back makes the map be entered from the loaded slot, as the boot does.
        SaveManager.Save();
        SaveManager.Load(0);

        // The map scene's root, then the boot's map step.
        root = new GameObject(Map);
        GameBoot.EnterMap();
        gm = GameManager.GetInstance();
        // One tick after entering lets the player and map objects run their first frame before any
        // fact begins.
        EngineLoop.Tick(Frame);
    }

    public void Dispose()
    {
        env.Dispose();
    }

    static SavePlayer Save
    {
        get { return SaveManager.GetSavePlayer(); }
    }

    static string AsideText
    {
        // GetComponentInChildren with includeInactive true also searches inactive children, so the
        // text can still be read after the panel has hidden.
        get { return AsidePanel.GetInstance().GetComponentInChildren<Text>(true).text; }
    }

    static string ChoiceText
    {
        get { return ChoicePanel.GetInstance().GetComponentInChildren<Text>(true).text; }
    }

    /// <summary>An event object on the map; by default on the cell in front of the player (who faces down).</summary>
    T Place<T>(string name, float x = 0.5f, float y = -0.5f) where T : Component
    {
        GameObject go = new GameObject(name);
        // SetParent with worldPositionStays false, then setting world position, makes x and y
        // world coordinates; the default y of -0.5 is the cell just below the player's start at
        // 0.5.
        go.transform.SetParent(root.transform, false);
        go.transform.position = new Vector3(x, y, 0);
        // The component is added last, so its Start, which runs on the next tick, sees the final
        // name, parent and position.
        return go.AddComponent<T>();
    }

    [Fact]
    public void EnterSaveLocation_PutsThePlayerAtTheSavedCell()
    {
        Assert.Equal(Map, gm.activeGameSceneId);
        Assert.Same(root, gm.gameSceneRoot);
        PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
        Assert.Equal(new Vector3(0.5f, 0.5f, 0), gm.player.transform.position);
        Assert.Same(Save.actors[0], ctrl.actorStat);
        // Both results are the centre of the unit cell holding the input: 1.99 lies in [1, 2) and
        // gives 1.5; -0.2 lies in [-1, 0) and gives -0.5, not 0.5.
        Assert.Equal(1.5f, PlayerContorlNew.SnapCellCenter(1.99f));
        Assert.Equal(-0.5f, PlayerContorlNew.SnapCellCenter(-0.2f));

        // Walking: one cell per press; PositionSync reads the player into the save.
        Press(Pad.arrowRightBtn);
        EngineLoop.RunFor(0.5f, Frame);
        // One press moves exactly one cell, from x 0.5 to 1.5; y is unchanged.
        Assert.Equal(new Vector3(1.5f, 0.5f, 0), gm.player.transform.position);
        Assert.Equal("Right", ctrl.directionRecord);
        PositionSync.Apply(Save);
        Assert.Equal(1.5f, Save.locX);
    }

    [Fact]
    public void BossWin_HidesAndMarks_NormalLoss_LeavesIt()
    {
        // The area shares the boss's eventId, so a win hides both, and the stat is kept under
        // "Boss_01" rather than under Map + "_" + object name.
        AreaPaoContorl area = new GameObject("BossArea").AddComponent<AreaPaoContorl>();
        area.transform.SetParent(root.transform, false);
        area.eventId = "Boss_01";
        Event_MapEnemy boss = Place<Event_MapEnemy>("Boss01");
        boss.eventId = "Boss_01";
        boss.enemyGroup = PrefabUtil.GetEnemyGroupObj("EG_20002");
        boss.areaPaoContorl = area;
        // Start runs here; the boss's stat is still 0, so it stays visible.
        EngineLoop.Tick(Frame);

        // The boss sits in the front cell, so A starts its battle at once: boss flag set, escape
        // banned, its group passed through BattleParam, the battle scene loaded and the map
        // paused.
        Press(Pad.aBtn);
        Assert.True(BattleParam.isBoss);
        Assert.True(BattleParam.banEscape);
        Assert.Same(boss.enemyGroup, BattleParam.enemyGroupPrefab);
        Assert.True(gm.BattleSceneBusy());
        Assert.True(HunterNet.HotfixBridge.IsInBattle());
        Assert.True(SceneManager.GetSceneByName(SceneID.Battle).isLoaded);
        Assert.True(gm.isPause);

        // The battle's end as BattleManager.OnBattleEnd runs it: a win fires the callback.
        EndBattle(true);
        Assert.False(boss.gameObject.activeSelf);
        Assert.False(area.gameObject.activeSelf);
        Assert.Equal(1, Save.GetEventStat("Boss_01"));
        Assert.False(gm.isPause);
        Assert.False(gm.BattleSceneBusy());

        // A normal group that wins against the player stays; its stat stays 0.
        Event_MapEnemyNormal normal = Place<Event_MapEnemyNormal>("Ants01", -0.5f, 0.5f);
        normal.enemyGroup = PrefabUtil.GetEnemyGroupObj("EG_10001");
        EngineLoop.Tick(Frame);
        Press(Pad.arrowLeftBtn);
        EngineLoop.RunFor(0.5f, Frame);
        Assert.True(gm.BattleSceneBusy());
        Assert.False(BattleParam.isBoss);
        // A loss runs only the lose callback, so the group stays active and nothing is saved under
        // its key.
        EndBattle(false);
        Assert.True(normal.gameObject.activeSelf);
        Assert.Equal(0, Save.GetEventStat(Map + "_Ants01"));

        // Back on the map, the beaten boss does not show again.
        Event_MapEnemy again = Place<Event_MapEnemy>("Boss01b", 3.5f, 3.5f);
        again.eventId = "Boss_01";
        EngineLoop.Tick(Frame);
        Assert.False(again.gameObject.activeSelf);
    }

    [Fact]
    public void SameEventMetAgain_BesideASecondEvent_StartsItsBattleEachTime()
    {
        // Ants sit in the front cell; Mech sits far away at (3.5, 3.5) and is only there to show
        // the other group's prefab is left as it was.
        Event_MapEnemyNormal ants = Place<Event_MapEnemyNormal>("Ants01");
        ants.enemyGroup = PrefabUtil.GetEnemyGroupObj("EG_10001");
        Event_MapEnemyNormal mech = Place<Event_MapEnemyNormal>("Mech01", 3.5f, 3.5f);
        mech.enemyGroup = PrefabUtil.GetEnemyGroupObj("EG_10003");
        EngineLoop.Tick(Frame);

        // Two rounds show the same object can start a second battle after the first one's cleanup
        // has run.
        for (int i = 0; i < 2; i++)
        {
            Press(Pad.aBtn);
            Assert.True(gm.BattleSceneBusy());
            BattleManager bm = LoadBattleScene();
            // Waits at most 300 frames, 10 seconds at Frame, leaving as soon as the battle menu is
            // active.
            for (int f = 0; f < 300 && !BattleMenuPanel.GetInstance().IsActive; f++) EngineLoop.Tick(Frame);
            Assert.Contains(bm.battlers, b => b.id == "en_0001" && b.gameObject.activeSelf);
            // lost: the group stays on the map for the next visit
            bm.OnBattleEnd(true, false);
            // One tick lets the end of the battle reach the map before the flags are checked.
            EngineLoop.Tick(Frame);
            Assert.False(gm.BattleSceneBusy());
            Assert.False(gm.isPause);
            Assert.True(ants.gameObject.activeSelf);
        }
        // The other event's group prefab still has a single child after both battles.
        Assert.Equal(1, mech.enemyGroup.transform.childCount);
    }

    /// <summary>
    /// Repeats the end of a battle in this order: the outcome callback is read and invoked before
    /// BattleParam.OnBattleEnd runs, then the battle scene is unloaded and gm.OnBattleEnd clears
    /// the pause and busy flags. A null callback is skipped.
    /// </summary>
    void EndBattle(bool isWin)
    {
        if (isWin && BattleParam.onWinBattleAction != null) BattleParam.onWinBattleAction.Invoke();
        if (!isWin && BattleParam.onLoseBattleAction != null) BattleParam.onLoseBattleAction.Invoke();
        BattleParam.OnBattleEnd();
        SceneManager.UnloadSceneAsync(SceneID.Battle);
        // The async unload is not awaited; callers check gm.BattleSceneBusy right after this
        // returns.
        gm.OnBattleEnd(true, isWin);
    }

    /// <summary>
    /// Builds the explosion object the mine plays: "Boom" with one child "Anim" that carries a
    /// SpriteRenderer and a three-sprite FrameAnim. GetChild(0) is that child, since it is the only
    /// one.
    /// </summary>
    Event_MapMine PlaceMine(string name, bool eventControl, int damage)
    {
        GameObject anim = new GameObject("Boom");
        new GameObject("Anim").transform.SetParent(anim.transform, false);
        anim.transform.GetChild(0).gameObject.AddComponent<SpriteRenderer>();
        anim.transform.GetChild(0).gameObject.AddComponent<FrameAnim>().spriteArr = new[] { new Sprite(), new Sprite(), new Sprite() };
        Event_MapMine mine = Place<Event_MapMine>(name);
        // The mine gets its own AudioSource, added before the first tick runs its Start.
        mine.gameObject.AddComponent<AudioSource>();
        mine.eventControl = eventControl;
        mine.animObj = anim;
        mine.damage = damage;
        return mine;
    }

    [Fact]
    public void Mine_ExplodesAtThePlayer_Damages_GoneForGoodWithEventControl()
    {
        Event_MapMine mine = PlaceMine("Mine01", true, 10);
        EngineLoop.Tick(Frame);
        int hp = Save.actors[0].hp;

        // The mine is in the cell below, so stepping down onto it sets it off.
        Press(Pad.arrowDownBtn);
        EngineLoop.RunFor(0.4f, Frame);
        // Unity's overloaded == reports a destroyed object as null. At 0.4 s the mine still exists
        // and the map is paused while it explodes; by 1.0 s it is destroyed.
        Assert.True(mine != null && gm.isPause);
        EngineLoop.RunFor(0.6f, Frame);
        Assert.True(mine == null);
        // The 10 damage comes off the actor's hp, and with eventControl true the key Map +
        // "_Mine01" is set to 1.
        Assert.Equal(hp - 10, Save.actors[0].hp);
        Assert.Equal(1, Save.GetEventStat(Map + "_Mine01"));
        Assert.False(gm.isPause);

        // The same mine on the next visit is hidden at Start; one without eventControl keeps no stat.
        Event_MapMine again = PlaceMine("Mine01", true, 10);
        EngineLoop.Tick(Frame);
        Assert.False(again.gameObject.activeSelf);
        PlaceMine("Mine02", false, 10);
        // The player is put back on the start cell so the next step down lands on Mine02, placed
        // at the default cell below.
        gm.player.GetComponent<PlayerContorlNew>().PlaceAt(new Vector3(0.5f, 0.5f, 0));
        Press(Pad.arrowDownBtn);
        EngineLoop.RunFor(1f, Frame);
        // Damage adds up across mines: 10 from Mine01 and 10 from Mine02.
        Assert.Equal(hp - 20, Save.actors[0].hp);
        Assert.False(Save.eventDic.ContainsKey(Map + "_Mine02"));
    }

    [Fact]
    public void MapDamage_WipingTheTeam_KeepsThePause()
    {
        // 100000 is far above the actor's hp: the test expects hp to end at exactly 0, and the map
        // stays paused after the explosion.
        PlaceMine("Mine03", false, 100000);
        Press(Pad.arrowDownBtn);
        EngineLoop.RunFor(1f, Frame);
        Assert.Equal(0, Save.actors[0].hp);
        Assert.True(gm.isPause);
    }

    [Fact]
    public void Note_TalksAndHidesItsStarOnceRead_Note2TalksEveryTime()
    {
        Event_MapNote note = Place<Event_MapNote>("Note01");
        note.gameObject.AddComponent<SpriteRenderer>();
        // Two sprites for the note's renderer; the renderer stays enabled until the note has been
        // read through.
        note.spriteArr = new[] { new Sprite(), new Sprite() };
        EngineLoop.RunFor(0.5f, Frame);
        SpriteRenderer star = note.GetComponent<SpriteRenderer>();
        Assert.True(star.enabled);

        // The first A opens the first line, pauses the map and writes stat 1 at once, on opening,
        // unlike the gathering spot below.
        Press(Pad.aBtn);
        Assert.Equal("：地上有一张纸条。", AsideText);
        Assert.True(gm.isPause);
        Assert.Equal(1, Save.GetEventStat(Map + "_Note01"));
        Press(Pad.aBtn);
        Assert.Equal("：北边的洞窟里藏着一辆战车。", AsideText);
        Assert.True(star.enabled);
        // The third A closes the panel: only then is the star renderer disabled and the pause
        // cleared.
        Press(Pad.aBtn);
        Assert.False(star.enabled);
        Assert.False(gm.isPause);
        Assert.False(AsidePanel.GetInstance().gameObject.activeSelf);

        // The glowing note saves nothing: it talks again on every visit.
        for (int visit = 0; visit < 2; visit++)
        {
            // Placed on the cell above the start, so pressing up toward it opens its text without
            // A.
            Event_MapNote2 note2 = Place<Event_MapNote2>("Note02", 0.5f, 1.5f);
            note2.gameObject.AddComponent<SpriteRenderer>();
            note2.spriteArr = new[] { new Sprite() };
            Press(Pad.arrowUpBtn);
            EngineLoop.RunFor(0.5f, Frame);
            Assert.Equal("：地面上的字在发光：小心地雷。", AsideText);
            Press(Pad.aBtn);
            Assert.False(note2.gameObject.activeSelf);
            Assert.False(Save.eventDic.ContainsKey(Map + "_Note02"));
            // The player is reset, and the object is destroyed at the end of the frame by the Tick
            // below, so the second round starts from the same state.
            gm.player.GetComponent<PlayerContorlNew>().PlaceAt(new Vector3(0.5f, 0.5f, 0));
            UnityEngine.Object.Destroy(note2.gameObject);
            EngineLoop.Tick(Frame);
        }
    }

    Event_MapNote豌霸花 PlaceGathering()
    {
        Event_MapNote豌霸花 spot = Place<Event_MapNote豌霸花>("Gather01");
        spot.gameObject.AddComponent<SpriteRenderer>();
        spot.spriteArr = new[] { new Sprite() };
        // One tick so Start runs before the fact interacts with the spot.
        EngineLoop.Tick(Frame);
        return spot;
    }

    [Fact]
    public void Gathering_NoGathersNoBoss_FourGathersAskTheBossBattle()
    {
        Event_MapNote豌霸花 spot = PlaceGathering();
        // A hides the spot and adds the item to the bag at once, before the panel closes.
        Press(Pad.aBtn);
        Assert.False(spot.gameObject.activeSelf);
        Assert.Contains("找到了沼泽糊米！", AsideText);
        Assert.Contains(Save.items, i => i.id == "zhaozehuami");
        // The spot and the count are saved only when the panel closes.
        Assert.Equal(0, Save.GetEventStat("maijihuami"));
        Press(Pad.aBtn);
        Assert.Equal(1, Save.GetEventStat("maijihuami"));
        Assert.Equal(1, Save.GetEventStat(Map + "_Gather01"));
        Assert.False(gm.isPause);
        Assert.False(gm.BattleSceneBusy());

        // The count is set to 4 and the spot's key removed, so a new spot under the same name is
        // active; this fifth gather shows the boss line instead.
        Save.UpdateEventStat("maijihuami", 4);
        UnityEngine.Object.Destroy(spot.gameObject);
        Save.eventDic.Remove(Map + "_Gather01");
        spot = PlaceGathering();
        Press(Pad.aBtn);
        Assert.Contains("霸王花破土而出", AsideText);
        Assert.False(gm.BattleSceneBusy());
        // The boss battle starts only when the panel closes, not when the line is shown.
        Press(Pad.aBtn);
        Assert.True(gm.BattleSceneBusy());
        Assert.True(BattleParam.isBoss);
        Assert.Equal("EG_20002", BattleParam.enemyGroupPrefab.name);
        EndBattle(true);
        // After the win the count is 5 and the spot's key is 1, so the fifth gather is counted as
        // well.
        Assert.Equal(5, Save.GetEventStat("maijihuami"));
        Assert.Equal(1, Save.GetEventStat(Map + "_Gather01"));
    }

    Event_MapItemAfterBattle PlaceWreck(string name, string itemId)
    {
        Event_MapItemAfterBattle wreck = Place<Event_MapItemAfterBattle>(name);
        wreck.getItemId = itemId;
        EngineLoop.Tick(Frame);
        return wreck;
    }

    [Fact]
    public void Wreck_HumanItemToTheBag_TankItemToTheFirstTankThatCanTakeIt()
    {
        Event_MapItemAfterBattle wreck = PlaceWreck("Wreck01", "ar_0001");
        // Assigned after PlaceWreck has ticked, so these fields are read when the wreck is used,
        // not at Start; with level 20 and legend 1 the test expects affixStar 3.
        wreck.affixId = "affix_huixin";
        wreck.enemyLevel = 20;
        wreck.enemyLegend = 1;
        Press(Pad.aBtn);
        ItemInstance armor = Assert.Single(Save.items, i => i.id == "ar_0001");
        Assert.Equal("affix_huixin", armor.affixId);
        Assert.Equal(3, armor.affixStar);
        Assert.StartsWith("从残骸中发现了", AsideText);
        Press(Pad.aBtn);
        // Closing the panel destroys the wreck.
        Assert.True(wreck == null);
        Assert.False(gm.isPause);

        // A full cargo is passed over.
        TankStat taxi = new TankStat("taxi_01", false);
        taxi.items.Add(new ItemInstance("it_0001", 1));
        taxi.items.Add(new ItemInstance("it_0001", 1));
        TankStat tiger = new TankStat("no5", false);
        Save.tanks.Add(taxi);
        Save.tanks.Add(tiger);
        wreck = PlaceWreck("Wreck02", "tm_0001");
        Press(Pad.aBtn);
        Assert.Equal(2, taxi.items.Count);
        Assert.Equal("tm_0001", Assert.Single(tiger.items).id);
        Assert.DoesNotContain(Save.items, i => i.id == "tm_0001");
        Assert.EndsWith("的货仓！", AsideText);
        Press(Pad.aBtn);
        Assert.True(wreck == null);

        // No tank can take it: nothing is stored and the wreck stays.
        Save.tanks.Clear();
        wreck = PlaceWreck("Wreck03", "tm_0001");
        Press(Pad.aBtn);
        Assert.EndsWith("只好放在了地上！", AsideText);
        Press(Pad.aBtn);
        Assert.True(wreck.gameObject.activeSelf);
        Assert.False(gm.isPause);
    }

    [Fact]
    public void HiddenTank_Offline_JoinsTheTanksAtTheSpot_Once()
    {
        Event_HideTank hidden = Place<Event_HideTank>("HideTank01");
        EngineLoop.Tick(Frame);

        // Claiming adds one tank with chassis "no5" at the event's own cell (0.5, -0.5) on this
        // map, with full sp, writes stat 1 and places a "Tank_" + id object under the map root.
        Press(Pad.aBtn);
        TankStat tank = Assert.Single(Save.tanks);
        Assert.Equal("no5", tank.dipanId);
        Assert.Equal(Map, tank.locId);
        Assert.Equal(0.5f, tank.locX);
        Assert.Equal(-0.5f, tank.locY);
        Assert.Equal("affix_zhuangjia", tank.engine[0].affixId);
        Assert.Equal(tank.GetSpMax(), tank.sp);
        Assert.Equal(1, Save.GetEventStat(Map + "_HideTank01"));
        Assert.NotNull(root.transform.Find("Tank_" + tank.id));
        Assert.Contains("找到了虎式坦克！", AsideText);
        Assert.True(gm.isPause);
        Press(Pad.aBtn);
        Assert.False(gm.isPause);

        // Claimed: interacting again does nothing.
        Press(Pad.aBtn);
        Assert.Single(Save.tanks);
        Assert.False(gm.isPause);
        Assert.False(AsidePanel.GetInstance().gameObject.activeSelf);
    }

    Event_ICDoor PlaceDoor(string name)
    {
        Event_ICDoor door = Place<Event_ICDoor>(name);
        // The door opens only when this item is in the player's items.
        door.needItemId = "ic_card";
        door.doorName = "铁门";
        EngineLoop.Tick(Frame);
        return door;
    }

    [Fact]
    public void Door_OpensWithTheItem_WithoutItOnlyLeave()
    {
        Event_ICDoor door = PlaceDoor("Door01");
        // Without the card the choice list holds a single leave entry, and choosing it leaves the
        // door active.
        Press(Pad.aBtn);
        Assert.Equal("前方铁门挡住了路。", AsideText);
        Assert.Equal("▶离开", ChoiceText);
        Press(Pad.aBtn);
        Assert.True(door.gameObject.activeSelf);
        Assert.False(gm.isPause);
        Assert.False(ChoicePanel.GetInstance().gameObject.activeSelf);

        // With the card the list gains a use entry first, and the cursor starts on it.
        ItemUtil.AddItemInstanceToPlayer(new ItemInstance("ic_card", 1));
        Press(Pad.aBtn);
        Assert.Equal("▶使用IC卡\n　离开", ChoiceText);
        // Choosing it writes stat 1 at once; the door hides only when the aside panel is closed.
        Press(Pad.aBtn);
        Assert.Equal(1, Save.GetEventStat(Map + "_Door01"));
        Assert.Equal("使用IC卡\n铁门被打开了！", AsideText);
        Press(Pad.aBtn);
        Assert.False(door.gameObject.activeSelf);
        Assert.False(gm.isPause);

        // It stays open on the next visit.
        Event_ICDoor again = PlaceDoor("Door01");
        Assert.False(again.gameObject.activeSelf);
    }

    [Fact]
    public void Actor_JoinsTheTeamOnce_AndFollows()
    {
        Event_JointTeam npc = Place<Event_JointTeam>("Alice");
        npc.actorId = "soldier1";
        EngineLoop.Tick(Frame);

        // The actor is appended at index 1, and the stat key is "JoinTeam_" + actorId, with no map
        // prefix.
        Press(Pad.aBtn);
        Assert.Equal(2, Save.actors.Count);
        Assert.Equal("soldier1", Save.actors[1].id);
        Assert.Equal(1, Save.GetEventStat("JoinTeam_soldier1"));
        Assert.Equal("艾丽丝加入了队伍！", AsideText);
        Press(Pad.aBtn);
        Assert.False(npc.gameObject.activeSelf);
        GameObject follower = Assert.Single(gm.teamFollower);
        Assert.Equal("soldier1", follower.GetComponent<TeamFollowerControl>().actorId);

        // The follower takes the cell the leader leaves.
        Press(Pad.arrowRightBtn);
        EngineLoop.RunFor(0.5f, Frame);
        Press(Pad.arrowRightBtn);
        EngineLoop.RunFor(0.5f, Frame);
        Assert.Equal(new Vector3(2.5f, 0.5f, 0), gm.player.transform.position);
        Assert.Equal(new Vector3(1.5f, 0.5f, 0), follower.transform.position);
        Assert.Equal("Right", follower.GetComponent<TeamFollowerControl>().directionRecord);

        // Another instance for the same actor hides at Start; one whose actor is already in the team does nothing.
        Event_JointTeam again = Place<Event_JointTeam>("Alice2", 3.5f, 0.5f);
        again.actorId = "soldier1";
        EngineLoop.Tick(Frame);
        Assert.False(again.gameObject.activeSelf);
        Save.eventDic.Remove("JoinTeam_soldier1");
        again = Place<Event_JointTeam>("Alice3", 3.5f, 0.5f);
        again.actorId = "soldier1";
        EngineLoop.Tick(Frame);
        Press(Pad.aBtn);
        Assert.Equal(2, Save.actors.Count);
        Assert.Equal(0, Save.GetEventStat("JoinTeam_soldier1"));
        Assert.False(gm.isPause);
    }

    [Fact]
    public void QuestStep_Goes0To1To2()
    {
        Event_MQ001_00 quest = Place<Event_MQ001_00>("MQ001");
        EngineLoop.Tick(Frame);
        Assert.Equal(0, Save.GetEventStat(Map + "_MQ001"));

        // Stat 0 opens the step's text and sets stat 1 at once; two more A presses close it and
        // set stat 2, and the object stays active.
        Press(Pad.aBtn);
        Assert.Equal(1, Save.GetEventStat(Map + "_MQ001"));
        Assert.Equal("：这里就是镇子的出口了。", AsideText);
        Press(Pad.aBtn);
        Press(Pad.aBtn);
        Assert.Equal(2, Save.GetEventStat(Map + "_MQ001"));
        Assert.True(quest.gameObject.activeSelf);
        Assert.False(gm.isPause);

        // Only stat 0 talks; on the next visit the step is hidden.
        Press(Pad.aBtn);
        Assert.False(AsidePanel.GetInstance().gameObject.activeSelf);
        UnityEngine.Object.Destroy(quest.gameObject);
        Event_MQ001_00 again = Place<Event_MQ001_00>("MQ001");
        EngineLoop.Tick(Frame);
        Assert.False(again.gameObject.activeSelf);
    }

    [Fact]
    public void Lift_OpensAtItsOwnLift_CursorWraps_ATeleports_BGoesBack()
    {
        // The tower's scene: a teleport point per floor and the lift on 5F, one cell below its point.
        GameObject tower = new GameObject("tower_01");
        // Floors 2 to 10 each get a point at y = f + 0.5, so tp_5F is at (10.5, 5.5); lift5 at y
        // 4.5 is one cell below it.
        for (int f = 2; f <= 10; f++)
        {
            GameObject tp = new GameObject("tp_" + f + "F");
            tp.transform.SetParent(tower.transform, false);
            tp.transform.position = new Vector3(10.5f, f + 0.5f, 0);
        }
        Event_Lift lift5 = new GameObject("Lift5F").AddComponent<Event_Lift>();
        lift5.transform.SetParent(tower.transform, false);
        lift5.transform.position = new Vector3(10.5f, 4.5f, 0);
        lift5.liftId = "lift_5F";
        // The 1F lift goes in front of the player on the town map, so the first A opens it.
        Place<Event_Lift>("Lift1F").liftId = "lift_1F";
        GameObject panelObj = LiftPanel.GetInstance().gameObject;
        GameObject list = panelObj.transform.GetChild(0).gameObject;

        Press(Pad.aBtn);
        Assert.True(gm.isPause);
        EngineLoop.RunFor(0.2f, Frame);
        Assert.True(panelObj.activeSelf);
        // Child 0 of the list is not an entry, so childCount - 1 gives 10 entries, 1F to 10F;
        // entry index 2 (child 3) reads "3F", and the cursor starts on 1F at index 0.
        Assert.Equal(10, list.transform.childCount - 1);
        Assert.Equal("3F", list.transform.GetChild(3).GetComponentInChildren<TextMeshProUGUI>(true).text);
        Assert.Equal(0, Cursor(list));

        // Down wraps 0 -> 9; columns of 8: from 9 right gives 17 -> 1, from 1 left -7 -> 9,
        // from 2 left -6 -> 10 -> 2, from 2 right 10 -> -6 -> 2.
        Press(Pad.arrowDownBtn);
        Assert.Equal(9, Cursor(list));
        Press(Pad.arrowRightBtn);
        Assert.Equal(1, Cursor(list));
        Press(Pad.arrowLeftBtn);
        Assert.Equal(9, Cursor(list));
        Press(Pad.arrowUpBtn);
        Assert.Equal(0, Cursor(list));
        Press(Pad.arrowUpBtn);
        Press(Pad.arrowUpBtn);
        Press(Pad.arrowLeftBtn);
        // Two ups from 0 give 2, then left follows the column path in the comment above and
        // returns to 2.
        Assert.Equal(2, Cursor(list));
        Press(Pad.arrowRightBtn);
        Assert.Equal(2, Cursor(list));
        Press(Pad.arrowUpBtn);
        // Two more ups move the cursor from 2 to 4, the 5F entry.
        Press(Pad.arrowUpBtn);

        // A teleports to tp_5F: the panel closes, the menu has no active UI, and after 0.5 s the
        // tower is the active scene, the town root is inactive and the player stands at (10.5,
        // 5.5).
        Press(Pad.aBtn);
        Assert.False(panelObj.activeSelf);
        Assert.Null(MenuPanel.GetInstance().activeUI);
        EngineLoop.RunFor(0.5f, Frame);
        Assert.Equal("tower_01", gm.activeGameSceneId);
        Assert.False(root.activeSelf);
        Assert.Equal(new Vector3(10.5f, 5.5f, 0), gm.player.transform.position);
        Assert.False(gm.isPause);

        // The 5F lift opens at 5F; B goes back there whatever the cursor shows.
        Press(Pad.aBtn);
        EngineLoop.RunFor(0.2f, Frame);
        Assert.Equal(4, Cursor(list));
        Press(Pad.arrowDownBtn);
        // Down moves the cursor away from 5F, yet B still puts the player back on the 5F point.
        Press(Pad.bBtn);
        EngineLoop.RunFor(0.5f, Frame);
        Assert.False(panelObj.activeSelf);
        Assert.Equal(new Vector3(10.5f, 5.5f, 0), gm.player.transform.position);
        Assert.False(gm.isPause);
    }

    [Fact]
    public void RandomEncounter_AtZeroSteps_OnlyOnAMapWithRandomGroups()
    {
        // Town has no random groups: the count runs out and starts again without a battle.
        PlayerContorlNew ctrl = gm.player.GetComponent<PlayerContorlNew>();
        // Thirty single steps on the town map: the counter reaches zero and is refilled without a
        // battle, so it ends between 1 and 29.
        for (int i = 0; i < 30; i++) Walk(Pad.arrowRightBtn);
        Assert.False(gm.BattleSceneBusy());
        Assert.InRange(ctrl.stepForEnemy, 1, 29);

        Save.locId = "tower_01";
        // Re-entering with locId set to the tower keeps the same counter; walking exactly that
        // many steps starts a battle only on the last one.
        gm.EnterSaveLocation();
        int left = ctrl.stepForEnemy;
        for (int i = 0; i < left; i++)
        {
            Assert.False(gm.BattleSceneBusy());
            Walk(Pad.arrowLeftBtn);
        }
        Assert.True(gm.BattleSceneBusy());
        Assert.Contains(BattleParam.enemyGroupPrefab.name, new[] { "EG_10001", "EG_10002" });
        Assert.False(BattleParam.banEscape);
        Assert.True(gm.isPause);
        EndBattle(true);
        // After the battle the counter is refilled to a value from 10 to 29, and the pause is
        // cleared.
        Assert.InRange(ctrl.stepForEnemy, 10, 29);
        Assert.False(gm.isPause);
    }

    /// <summary>
    /// One press and 0.3 s of frames; the encounter fact counts each call as one step.
    /// </summary>
    void Walk(Button btn)
    {
        Press(btn);
        EngineLoop.RunFor(0.3f, Frame);
    }

    /// <summary>
    /// Entries are the list's children from 1 on; each entry's first child is active only on the
    /// selected entry. Returns that entry's index, counted from 0, or -1 if none is active.
    /// </summary>
    static int Cursor(GameObject list)
    {
        for (int i = 1; i < list.transform.childCount; i++)
        {
            if (list.transform.GetChild(i).GetChild(0).gameObject.activeSelf) return i - 1;
        }
        return -1;
    }
}
