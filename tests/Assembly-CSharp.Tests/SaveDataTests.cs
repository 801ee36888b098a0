/*
 * Tests the game's local and online saves, then the actor, item and tank rules that read from
 * them, against a test environment with no server. Most tests go through the static
 * SaveManager.instance, which New and Load replace, so within a test the order matters: New or
 * Load, change the save, Save, then Load to see what was written. The constructor clears the
 * account ids left in statics by earlier tests, and Dispose puts back the level cap that one test
 * lowers before tearing the environment down.
 */
using System;
using System.IO;
using Xunit;

// Local save, actors, items; then the save/data rules they rest on.
[Collection("Engine")]
public class SaveDataTests : IDisposable
{
    /// <summary>
    /// Built without a server because these tests use no network; its DataPath is the directory
    /// where the save files are checked.
    /// </summary>
    readonly TestEnv env = new TestEnv(server: false);
    readonly string dir;

    public SaveDataTests()
    {
        // Save files land here, so File.Exists checks below look in this directory.
        dir = env.DataPath;
        // These statics outlive a test; clearing them keeps an account bound by an earlier test in
        // the collection from steering saves to an account file.
        SaveManager.OnlineAccountId = 0;
        SaveManager.SaveOwnerAccountId = 0;
    }

    public void Dispose()
    {
        // MaxLevelCap_DropsExpAndClampsTheSave lowers this static to 5; it is set back after every
        // test so the lowered cap cannot leak into others.
        RuntimeTuning.MaxLevel = 99;
        env.Dispose();
    }

    /// <summary>
    /// New makes the slot's save current, so GetSavePlayer returns it; nothing is written until the
    /// caller runs SaveManager.Save.
    /// </summary>
    static SavePlayer NewGame(int slot, string name, int level, int gold)
    {
        SaveManager.New(slot);
        SavePlayer sp = SaveManager.GetSavePlayer();
        sp.actors.Add(new ActorStat("main1", level));
        sp.nameDic["main1"] = name;
        sp.gold = gold;
        return sp;
    }

    // ---------- local save ----------

    [Fact]
    public void NewChangeSaveLoad_InEachSlot()
    {
        // Every slot gets values that depend on i, so a Load that returned the wrong slot fails;
        // slot 2, for example, holds level 3, gold 200 and event stat 2.
        for (int i = 0; i < 3; i++)
        {
            SavePlayer sp = NewGame(i, "猎人" + i, i + 1, 100 * i);
            sp.UpdateEventStat("map1_box", i);
            sp.tanks.Add(new TankStat("no5", false));
            SaveManager.Save();
        }
        for (int i = 0; i < 3; i++)
        {
            // Load replaces the current save, and ActorNameLookup reads the name from that save,
            // so the name check also proves the switch happened.
            SaveManager.Load(i);
            SavePlayer sp = SaveManager.GetSavePlayer();
            Assert.Equal(ConstantSet.SAVE_VERSION_LIMIT, sp.saveVersion);
            Assert.Equal(100 * i, sp.gold);
            Assert.Equal(i + 1, sp.actors[0].level);
            Assert.Equal("猎人" + i, ActorNameLookup.Of("main1"));
            Assert.Equal(i, sp.GetEventStat("map1_box"));
            // A new no5 gets tm_0001 in its first hole from the chassis table; the loaded tank
            // must still have it.
            Assert.Equal("tm_0001", sp.GetTankStatById("no5").holes[0].id);
            Assert.NotNull(sp.renownDic);
        }
        Assert.False(SaveManager.IsAllSaveEmpty());
    }

    [Fact]
    public void LoadList_ShowsEachSlotsNameAndLevel()
    {
        // Slots 0 and 2 are filled and slot 1 stays empty, to check how a gap is listed.
        NewGame(0, "雷班纳", 3, 0);
        SaveManager.Save();
        NewGame(2, "艾丽丝", 1, 0);
        SaveManager.Save();

        var list = SaveManager.LoadList();

        // Labels count from 1: slot 0 shows "1." plus its name and "LV:" plus its level, while the
        // empty slot 1 keeps only "2." and "LV:". FindFirstEmptySaveIndex still answers with the
        // 0-based index 1.
        Assert.Equal(("1.雷班纳", "LV:3"), list[0]);
        Assert.Equal(("2.", "LV:"), list[1]);
        Assert.Equal(("3.艾丽丝", "LV:1"), list[2]);
        Assert.Equal(1, SaveManager.FindFirstEmptySaveIndex());
    }

    [Fact]
    public void CopyThenDelete()
    {
        NewGame(0, "雷班纳", 2, 777);
        SaveManager.Save();

        // Copy duplicates slot 0 into slot 2, so loading slot 2 must give the same gold 777 and
        // level 2.
        SaveManager.Copy(0, 2);
        SaveManager.Load(2);
        Assert.Equal(777, SaveManager.GetSavePlayer().gold);
        Assert.Equal(2, SaveManager.GetSavePlayer().actors[0].level);

        // Delete removes slot 0's file while slot 2 stays; DeleteSave on slot 2, the loaded one,
        // also leaves GetSavePlayer returning null.
        SaveManager.Delete(0);
        Assert.False(SaveManager.IsSaveFileExist(0));
        Assert.True(SaveManager.IsSaveFileExist(2));
        SaveManager.DeleteSave(2);
        Assert.Null(SaveManager.GetSavePlayer());
        Assert.True(SaveManager.IsAllSaveEmpty());
    }

    [Fact]
    public void OnlineMode_SavesToTheAccountsOwnFile()
    {
        // The account is bound before the save is entered, so the save is owned by 42 when the
        // ownership check runs.
        SaveManager.BindOnlineAccount(42);
        var sp = new SavePlayer();
        sp.actors.Add(new ActorStat("main1", 1));
        sp.gold = 5;
        SaveManager.EnterOnlineCloud(sp);
        Assert.True(SaveManager.SaveBelongsToCurrentAccount());

        SaveManager.Save();

        // The file name carries the account id, and no local slot file is written.
        Assert.True(File.Exists(Path.Combine(dir, "DataOnline_42.save")));
        Assert.False(File.Exists(Path.Combine(dir, "Data.save")));
        // Every slot index maps to the account file while online.
        SaveManager.Load(2);
        // Slot 2 was never written, yet the load gives gold 5, read from the account file.
        Assert.Equal(5, SaveManager.GetSavePlayer().gold);

        // Binding another account drops the loaded save.
        SaveManager.BindOnlineAccount(43);
        Assert.Null(SaveManager.GetSavePlayer());
        Assert.False(SaveManager.SaveBelongsToCurrentAccount());
    }

    [Fact]
    public void SetScoreValue_KeepsTheBest()
    {
        // A key never set reads 0. SetScoreValue keeps the higher value: 30 leaves 50 in place, 70
        // replaces it. SetPPValue writes unconditionally, so 10 overwrites 70.
        Assert.Equal(0, SaveManager.GetPPValue("score_arena"));
        SaveManager.SetScoreValue("score_arena", 50);
        SaveManager.SetScoreValue("score_arena", 30);
        Assert.Equal(50, SaveManager.GetPPValue("score_arena"));
        SaveManager.SetScoreValue("score_arena", 70);
        Assert.Equal(70, SaveManager.GetPPValue("score_arena"));
        SaveManager.SetPPValue("score_arena", 10);
        Assert.Equal(10, SaveManager.GetPPValue("score_arena"));
    }

    // ---------- actors ----------

    [Fact]
    public void ActorStat_LevelsUpAndFollowsProfessionAndEquipment()
    {
        var a = new ActorStat("main1", 1);
        // Hunter row: hp 60, stamina 6, speed 10, strength 10; hunter_0002 comes at level 3.
        Assert.Equal(60, a.hp);
        Assert.Empty(a.skills);
        Assert.Equal(6, a.GetDef());
        Assert.Equal(10, a.GetAtkByIndex(0));

        a.equiped[0] = new ItemInstance("wp_0001", 1);
        a.equiped[3] = new ItemInstance("ar_0002", 1);
        a.equiped[4] = new ItemInstance("ar_0001", 1);
        // With the three items on, attack in slot 0 goes from 10 to 22 and defence from 6 to 14;
        // speed, fire resistance and hp max also rise from the equipment.
        Assert.Equal(10 + 12, a.GetAtkByIndex(0));
        Assert.Equal(6 + 3 + 5, a.GetDef());
        Assert.Equal(10 + 2, a.GetSpeed());
        Assert.Equal(3, a.GetRes(AttackProperty.Fire));
        Assert.Equal(60 + 20, a.GetHpMax());

        // Enough exp for level 3, then level up as long as the threshold is reached.
        a.OnAddExp(DataUtil.GetExpMax(2));
        ProfConfig prof = DataUtil.profConfigDic[ActorProfession.Hunter.ToString()];
        var learnt = new System.Collections.Generic.List<string>();
        while (a.GetExpNeed() <= 0)
        {
            ActorProperty change = prof.OnLevelUpGetActorPropertyChange(a);
            // Ranges because each level-up rolls its gain: two rolls of 8 to 11 take base hpMax 60
            // to between 76 and 82, the bound checked after the loop.
            Assert.InRange(change.hpMax, 8, 11);
            learnt.AddRange(change.newSkillIds);
        }
        Assert.Equal(3, a.level);
        Assert.InRange(a.hpMax, 76, 82);
        Assert.Equal(new[] { "hunter_0002" }, learnt.ToArray());
        Assert.InRange(a.skillPoint, 16, 24);
    }

    [Fact]
    public void SoldierMasteryAddsToWeaponAttack()
    {
        // Created straight at level 5, the soldier already has both skills and holds the exp of
        // the level-5 threshold, GetExpMax(4).
        var a = new ActorStat("soldier1", 5);
        Assert.True(a.HasSkill("soldier_0001"));
        Assert.True(a.HasSkill("soldier_0002"));
        Assert.Equal(SkillType.Auto, a.GetSkillInstance("soldier_0001").type);
        Assert.Equal(2, a.GetSkillInstance("soldier_0002").useTimesLeft);
        Assert.Equal(DataUtil.GetExpMax(4), a.exp);
        a.equiped[1] = new ItemInstance("wp_0001", 1);
        // 20% of the weapon's 12 at skill level 1.
        Assert.Equal(a.GetStrength() + 12 + 2, a.GetAtkByIndex(1));
    }

    [Fact]
    public void MaxLevelCap_DropsExpAndClampsTheSave()
    {
        // Cap 5, and the actor is already at 5 with 50 exp past the threshold; adding 100 leaves
        // exp at exactly GetExpMax(4), so both the gain and the surplus are dropped.
        RuntimeTuning.MaxLevel = 5;
        var a = new ActorStat("main1", 1) { level = 5, exp = DataUtil.GetExpMax(4) + 50 };
        a.OnAddExp(100);
        Assert.Equal(DataUtil.GetExpMax(4), a.exp);

        var sp = new SavePlayer();
        sp.actors.Add(new ActorStat("dog1", 1) { level = 7, exp = 99999 });
        // A save over the cap, level 7 with 99999 exp, is pulled down to level 5 and to
        // MaxLevelExpCap.
        RuntimeTuning.ClampSaveToMaxLevel(sp);
        Assert.Equal(5, sp.actors[0].level);
        Assert.Equal(RuntimeTuning.MaxLevelExpCap, sp.actors[0].exp);

        // Under the cap, exp adds normally: 0 plus 30 gives 30.
        var low = new ActorStat("main1", 1);
        low.OnAddExp(30);
        Assert.Equal(30, low.exp);
    }

    [Fact]
    public void SkinResolver_PicksSkinArtOverBase()
    {
        // The one-argument Of reads the skin choice from the current save, so a save must exist
        // first; passing null asks for the base look.
        SaveManager.New(0);
        SaveManager.GetSavePlayer().actorSkinDic["main1"] = "main1_skin01";

        ActorAppearance skin = ActorSkinResolver.Of("main1");
        ActorAppearance look = ActorSkinResolver.Of("main1", null);

        Assert.False(skin.IsDefaultSkin);
        Assert.Equal("main1_skin01_head", skin.Head.name);
        Assert.Equal("main1_skin01_down", skin.Down[0].name);
        Assert.Equal("main1_skin01_battle0", skin.Battle[0].name);
        // Left empty in the skin: the base art.
        Assert.Equal("main1_up", skin.Up[0].name);
        Assert.Equal("main1_dead", skin.DeadWalk.name);

        Assert.True(look.IsDefaultSkin);
        Assert.Equal("main1_head", look.Head.name);
        Assert.Equal("main1_down", look.Down[0].name);
        Assert.Equal("main1_skin01_head", ActorSkinResolver.HeadOf("main1").name);
        // A skin id with no art falls back to the default look.
        Assert.True(ActorSkinResolver.Of("main1", "no_such_skin").IsDefaultSkin);
    }

    [Fact]
    public void NameLookup_SaveNameOrId()
    {
        // With no name in the save for an id, the id itself comes back.
        Assert.Equal("main1", ActorNameLookup.Of("main1"));
        SaveManager.New(0);
        SavePlayer sp = SaveManager.GetSavePlayer();
        sp.nameDic["main1"] = "雷班纳";
        // An empty save name also falls back to the id, and a null id gives an empty string.
        sp.nameDic["dog1"] = "";
        Assert.Equal("雷班纳", ActorNameLookup.Of("main1"));
        Assert.Equal("dog1", ActorNameLookup.Of("dog1"));
        Assert.Equal("", ActorNameLookup.Of(null));
        var a = new ActorStat("main1", 1) { call = "Hunter" };
        // The call "Hunter" is shown as its text from the table in front of the save name.
        Assert.Equal("猎人雷班纳", a.GetCallName());
    }

    // ---------- items ----------

    [Fact]
    public void Grant_TankPartToWarehouse_HumanItemToBag()
    {
        SaveManager.New(0);
        SavePlayer sp = SaveManager.GetSavePlayer();

        ItemGrant.GrantToBagOrWarehouse(new ItemInstance("tm_0001", 1));
        ItemGrant.GrantToBagOrWarehouse(new ItemInstance("it_0001", 2));
        ItemGrant.GrantToBagOrWarehouse(new ItemInstance("it_0001", 1));
        ItemGrant.GrantToBagOrWarehouse(new ItemInstance("wp_0001", 1));
        ItemGrant.GrantToBagOrWarehouse(new ItemInstance("wp_0001", 1));

        // The tank part goes to the warehouse as its only entry, with 8 ammo; nothing else goes
        // there.
        Assert.Single(sp.warehouseList);
        Assert.Equal("tm_0001", sp.warehouseList[0].id);
        Assert.Equal(8, sp.warehouseList[0].ammoNum);
        // Consumables stack; equipment keeps one entry each, with its own id.
        Assert.Equal(3, sp.items.Count);
        Assert.Equal(3, sp.items.Find(i => i.id == "it_0001").num);
        Assert.NotEqual(sp.items[1].instanceId, sp.items[2].instanceId);
        // Granted ids also go into tujianList.
        Assert.Contains("tm_0001", sp.tujianList);
        Assert.Contains("it_0001", sp.tujianList);

        Assert.False(ItemGrant.IsTankEquip("no_such_item"));
        // With no current save, the warehouse grant must return without throwing; the test has no
        // check after it.
        SaveManager.instance = null;
        ItemGrant.GrantToWarehouse(new ItemInstance("tm_0001", 1));
    }

    [Fact]
    public void HideSp_KeepsDamagedPartHpAndSituation()
    {
        SaveManager.New(0);
        var tank = new TankStat("no5", false);
        // The engine is marked damaged before its hide sp is made, so the hide sp starts from that
        // state.
        ItemInstance engine = tank.engine[0];
        engine.tankSituation = TankEquipSituation.Damaged;

        var part = new TankEquipHideSp(tank, engine, 5);
        var gun = new TankEquipHideSp(tank, tank.holes[0], 5);
        var dipan = new TankEquipHideSp(tank, 5);

        // (def + level) x 2: engine 20, gun 10, chassis 15.
        Assert.Equal(0, part.tehp);
        // A damaged part starts at 0 hp, with its broken mark below zero at -50.
        Assert.Equal(-50, part.tebroken);
        Assert.Equal(TankEquipSituation.Damaged, part.GetTankEquipSituation());
        Assert.Equal("虎式坦克 的 V48引擎 受损了！", part.GetMsgStr());
        Assert.Equal(30, gun.tehp);
        Assert.Equal(40, dipan.tehp);
        Assert.Equal("虎式坦克的底盘", dipan.ToString());

        // Breaking the chassis marks the whole tank broken.
        dipan.SetTankEquipSituation(TankEquipSituation.Broken);
        Assert.Equal(TankEquipSituation.Broken, tank.tankSituation);
        Assert.Equal("虎式坦克 的 底盘 被破坏了！", dipan.GetMsgStr());
        // A part missing from the table still gets at least 1 hp.
        var unknown = new TankEquipHideSp(tank, new ItemInstance("no_such_part", 1), 0);
        Assert.Equal(1, unknown.tehp);
        Assert.Equal(-1, unknown.tebroken);
    }

    // ---------- save/data rules ----------

    [Fact]
    public void Tank_FromChassisTable_ArmorFollowsEngineAffix_AndBattleDamageStays()
    {
        var tank = new TankStat("no5", false);
        // The chassis table gives no5 a max of 120, and sp starts full.
        Assert.Equal(100 + 20, tank.GetSpMax());
        Assert.Equal(tank.GetSpMax(), tank.sp);
        Assert.Equal("ts_0001", tank.holes[1].id);
        tank.engine[0].affixId = "affix_zhuangjia";
        tank.engine[0].affixStar = 1;
        // One star of the armour affix on the engine raises the max by 2, to 122.
        Assert.Equal(100 + 22, tank.GetSpMax());
        Assert.Equal(3 + 5, tank.GetHit());
        Assert.Equal(0.05f, tank.GetComputerHitRate(), 3);

        // A broken computer stops counting; a broken or empty gun is skipped for the first weapon.
        tank.computer[0].tankSituation = TankEquipSituation.Broken;
        // Hit was 3 plus the computer's 5; once the computer is broken only the 3 is left.
        Assert.Equal(3, tank.GetHit());
        tank.holes[0].ammoNum = 0;
        // The hole-0 gun has no ammo, so the first usable weapon is the hole-1 gun at index 1.
        Assert.Equal((tank.holes[1], 1), tank.GetFirstTankWeaponItemInstance());

        // Part hp from battle: at 0 damaged, at -full broken, written back at battle end.
        tank.InitOnBattleStart(new ActorStat("main1", 1));
        // Battle start makes one hide sp for the chassis and one for each of four parts.
        Assert.Equal(1 + 4, tank.hideSps.Count);
        TankEquipHideSp gunHs = tank.hideSps.Find(h => h.itemInstance == tank.holes[1]);
        TankEquipHideSp engineHs = tank.hideSps.Find(h => h.itemInstance == tank.engine[0]);
        // The gun is pushed to its broken mark and the engine to 0; after the write-back the gun
        // reads Broken, the engine Damaged, and the tank stays Normal because its chassis was not
        // touched.
        gunHs.tehp = gunHs.tebroken;
        engineHs.tehp = 0;
        TankStat.RestoreBattleBrokenParts();
        Assert.Equal(TankEquipSituation.Broken, tank.holes[1].tankSituation);
        Assert.Equal(TankEquipSituation.Damaged, tank.engine[0].tankSituation);
        Assert.Equal(TankEquipSituation.Normal, tank.tankSituation);
        // The write-back also clears the battle hide sps.
        Assert.Null(tank.hideSps);
    }

    [Fact]
    public void InstanceIds_MissingFilled_DuplicatesRepairedOnLoad()
    {
        SavePlayer sp = NewGame(0, "雷班纳", 1, 0);
        // Two weapons share the id S1, the third item is built without an id, and the potion stack
        // has none.
        var gun = new ItemInstance("wp_0001", 1) { instanceId = "S1" };
        var copy = new ItemInstance("wp_0001", 1) { instanceId = "S1" };
        var bare = new ItemInstance("ar_0001", 1, false);
        var potion = new ItemInstance("it_0001", 3);
        sp.items.Add(gun);
        sp.actors[0].equiped[0] = copy;
        sp.warehouseList.Add(bare);
        sp.items.Add(potion);
        Assert.Null(bare.instanceId);
        Assert.Null(potion.instanceId);
        SaveManager.Save();

        SaveManager.Load(0);
        SavePlayer loaded = SaveManager.GetSavePlayer();
        // After the load the bag copy keeps S1, the equipped duplicate gets a new id starting with
        // L, and the bare warehouse item is filled in the same way; the stackable potion stays
        // without an id.
        Assert.Equal("S1", loaded.items[0].instanceId);
        Assert.StartsWith("L", loaded.actors[0].equiped[0].instanceId);
        Assert.StartsWith("L", loaded.warehouseList[0].instanceId);
        Assert.Null(loaded.items[1].instanceId);
        // A second repair of the loaded save finds no duplicates left.
        Assert.Equal(0, ItemInstanceIdNormalizer.RepairDuplicateInstanceIds(loaded));
    }

    [Fact]
    public void Save_EventsWantedAndTankRules()
    {
        var sp = new SavePlayer();
        // PlusEventStat adds to the stored count: two calls give 2. A null key reads 0, and a
        // wanted kill is stored as 1 under its id.
        sp.PlusEventStat("maijihuami", 1);
        sp.PlusEventStat("maijihuami", 1);
        Assert.Equal(2, sp.GetEventStat("maijihuami"));
        Assert.Equal(0, sp.GetEventStat(null));
        sp.OnKillWanted("Wanted_0003");
        Assert.Equal(1, sp.GetEventStat("Wanted_0003"));
        sp.gameDifficulty = 1;
        Assert.Equal(0.04f, sp.GetLegendAttentionBase(), 4);

        // The first own tank with room takes an item: rented and full tanks are passed over.
        Assert.Null(sp.GetFirstTankCanTakeItem());
        var rent = new TankStat("taxi_01", true);
        var full = new TankStat("no5", false);
        // Four items fill a no5, so that tank is skipped like the rented taxi, and the second own
        // no5 is the one returned.
        for (int i = 0; i < 4; i++) full.items.Add(new ItemInstance("am_0003", 1));
        var free = new TankStat("no5", false) { id = "no5_b" };
        sp.tanks.AddRange(new[] { rent, full, free });
        Assert.Same(free, sp.GetFirstTankCanTakeItem());

        // Tank names and chassis: save name first, then the chassis name.
        SaveManager.New(0);
        SaveManager.instance.savePlayer = sp;
        Assert.Equal("no5", StringUtil.GetDipanIdByTankId("no5_b"));
        // Without a save name, the tank name is the chassis name; once nameDic has an entry, that
        // entry is used. An id with no chassis gives null.
        Assert.Equal("虎式坦克", StringUtil.GetTankName("no5_b"));
        sp.nameDic["no5_b"] = "红狼";
        Assert.Equal("红狼", StringUtil.GetTankNameSafe("no5_b"));
        Assert.Null(StringUtil.GetDipanIdByTankId("taxi_04"));
    }
    [Fact]
    public void Bindings_ReachDataUtilTablesAndItemInstanceFields()
    {
        var app = new ILRuntime.Runtime.Enviorment.AppDomain();
        // Registering the generated bindings fills the app domain's getter, setter and redirect
        // maps, which are keyed by reflection members.
        ILRuntime.Runtime.Generated.DataUtil_Binding.Register(app);
        ILRuntime.Runtime.Generated.ItemInstance_Binding.Register(app);

        // Static fields are reached through a null instance passed by ref.
        object none = null;
        var items = typeof(DataUtil).GetField("itemDataDic");
        Assert.Same(DataUtil.itemDataDic, app.FieldGetterMap[items](ref none));
        var names = typeof(DataUtil).GetField("nameDataDic");
        var table = new System.Collections.Generic.Dictionary<string, NameXmlData>();
        // The setter replaces the shared name table, so the old table is put back at once for the
        // tests that follow.
        var old = DataUtil.nameDataDic;
        app.FieldSetterMap[names](ref none, table);
        Assert.Same(table, DataUtil.nameDataDic);
        DataUtil.nameDataDic = old;

        // Passed boxed by ref, so the setter's change to the instance field shows on the same
        // object.
        object item = new ItemInstance("wp_0001", 1, false);
        var id = typeof(ItemInstance).GetField("instanceId");
        app.FieldSetterMap[id](ref item, "S9");
        Assert.Equal("S9", ((ItemInstance)item).instanceId);
        Assert.Equal("S9", app.FieldGetterMap[id](ref item));
        var ctor = typeof(ItemInstance).GetConstructor(new[] { typeof(string), typeof(int), typeof(bool), typeof(int), typeof(int) });
        // The five-argument constructor must be redirected by the binding.
        Assert.True(app.RedirectMap.ContainsKey(ctor));
    }
}
