/*
 * Exercises battlers, attack actions and buff rules against a battle scene built by hand. The
 * constructor resets the save, the BattleParam reward totals, the affix proc table and the random
 * seed before any battler exists. NewPlayer and NewEnemy register battlers in bm.battlers, so
 * manager code that walks that list finds them. Battle steps report completion through callbacks:
 * RunUntil ticks the engine in 1/30 s frames until a callback's flag is set, and Apply wraps
 * ApplyDamageCommon that way. The Engine collection keeps these tests from running in parallel
 * with the other engine tests that share these statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

// Battlers, attack actions, buff rules. The test builds what the battle scene holds: the message
// and menu panels, a BattleManager (disabled: its waits and damage resolution run, its battle start does not)
// with the battler parent and its EnemyGroup, and battlers made the way the battle makes them.
[Collection("Engine")]
public class BattlerTests : IDisposable
{
    /// <summary>
    /// One simulated frame at 30 fps; RunUntil advances engine time in steps of this size.
    /// </summary>
    const float Frame = 1f / 30f;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own TestEnv, without a
    /// server, and Dispose releases it.
    /// </summary>
    readonly TestEnv env = new TestEnv(server: false);
    readonly BattleManager bm;
    readonly Transform enemyGroup;

    public BattlerTests()
    {
        // A fresh save for each test, because NewPlayer adds actors and tanks to it, and the
        // BattleParam totals gather exp, gold and items from kills.
        SaveManager.New(0);
        Save.gameDifficulty = 1;
        BattleParam.exp = 0;
        BattleParam.gold = 0;
        BattleParam.getItems = new Dictionary<string, BattleParamGetItem>();
        // An empty table, so affixProc rolls nothing until a test fills it; Dispose sets it back
        // to null for the next test.
        AffixProc.All = new List<AffixProcCfg>();
        // A fixed seed, so the miss counts and damage spreads drawn from UnityEngine.Random repeat
        // on every run.
        UnityEngine.Random.InitState(1234);

        new GameObject("BattleCanvas").AddComponent<BattleMsgPanel>();
        new GameObject("BattleMenuPanel").AddComponent<BattleMenuPanel>();
        bm = new GameObject("BattleManager").AddComponent<BattleManager>();
        bm.enabled = false;
        bm.battlerParent = new GameObject("Battlers");
        bm.whiteMatArr = new[] { new Material((Shader)null), new Material((Shader)null) };
        enemyGroup = new GameObject("EnemyGroup").transform;
        // Keeps the local transform (worldPositionStays false); NewEnemy parents every enemy
        // object under this group.
        enemyGroup.SetParent(bm.battlerParent.transform, false);
    }

    public void Dispose()
    {
        // Clears the shared static table so the next test in the collection starts without this
        // test's procs.
        AffixProc.All = null;
        env.Dispose();
    }

    /// <summary>
    /// Reads through SaveManager on every access, so it always returns the save the constructor
    /// made.
    /// </summary>
    static SavePlayer Save
    {
        get { return SaveManager.GetSavePlayer(); }
    }

    /// <summary>
    /// Gives the unit object a SpriteRenderer and an AudioSource; the caller adds the Battler
    /// component afterwards.
    /// </summary>
    static GameObject NewUnitObject(string name, Transform parent)
    {
        GameObject obj = new GameObject(name);
        obj.transform.SetParent(parent, false);
        obj.AddComponent<SpriteRenderer>();
        obj.AddComponent<AudioSource>();
        return obj;
    }

    /// <summary>
    /// The tank, when given, and the actor go into the save before InitForPlayer, with actor.tankId
    /// pointing at the tank. The index passed is the battler's position in bm.battlers, read before
    /// the battler is added to that list.
    /// </summary>
    Battler NewPlayer(ActorStat actor, TankStat tank = null)
    {
        if (tank != null)
        {
            Save.tanks.Add(tank);
            actor.tankId = tank.id;
        }
        Save.actors.Add(actor);
        Battler b = NewUnitObject(actor.id, bm.battlerParent.transform).AddComponent<Battler>();
        b.battlerTeam = BattlerTeam.Player;
        b.InitForPlayer(actor, bm.battlers.Count);
        bm.battlers.Add(b);
        return b;
    }

    /// <summary>
    /// The id and team are set before InitForEnemy runs, and the object sits under EnemyGroup, not
    /// directly under the battler parent.
    /// </summary>
    Battler NewEnemy(string id)
    {
        Battler b = NewUnitObject(id, enemyGroup).AddComponent<Battler>();
        b.id = id;
        b.battlerTeam = BattlerTeam.Enemy;
        b.InitForEnemy();
        bm.battlers.Add(b);
        return b;
    }

    /// <summary>
    /// The condition is checked before every tick, so a step that has already finished costs no
    /// frame. After about 30 s of simulated time (roughly 900 frames) the loop stops, and the
    /// assertion fails the test.
    /// </summary>
    static void RunUntil(Func<bool> cond)
    {
        for (float t = 0f; t < 30f && !cond(); t += Frame)
        {
            EngineLoop.Tick(Frame);
        }
        Assert.True(cond(), "battle step did not finish");
    }

    /// <summary>
    /// Runs the manager's full damage resolution and waits for its completion callback.
    /// </summary>
    void Apply(DamageInput di)
    {
        bool done = false;
        bm.ApplyDamageCommon(di, () => done = true, false);
        RunUntil(() => done);
    }

    //===================================Battler===================================
    [Fact]
    public void Damage_LowersHpKillsAtZeroAndOverflowsFromTheTank()
    {
        Battler hunter = NewPlayer(new ActorStat("main1", 5));
        Battler enemy = NewEnemy("en_0001");
        int hp = hunter.GetHp();

        // TakeDamage returns a pair; on foot it is the remaining HP and 0. For example, 50 HP hit
        // for 7 gives (43, 0), and the per-turn counters of both sides record the 7.
        Assert.Equal((hp - 7, 0), hunter.TakeDamage(7, enemy));
        Assert.Equal(7, hunter.hpLoseThisBigTurn);
        Assert.Equal(7, enemy.causeDamageThisBigTurn);
        // Twice the HP: the HP stops at 0 and does not go negative.
        hunter.TakeDamage(hp * 2, enemy);
        Assert.Equal(0, hunter.GetHp());
        // A battler at 0 HP takes no new buff, so AddBuff returns null.
        Assert.Null(hunter.AddBuff(BuffID.fangyu, 1));

        // 敌人被打到 0：退场并记战果
        Apply(new DamageInput(40, hunter, enemy, DamageType.Normal));
        // en_0001 starts at 40 HP, so 40 damage downs it. The kill deactivates its object and adds
        // its reward of 20 exp and 15 gold to the totals the constructor zeroed.
        Assert.True(enemy.GetHp() <= 0);
        Assert.False(enemy.gameObject.activeSelf);
        Assert.Equal(20, BattleParam.exp);
        Assert.Equal(15, BattleParam.gold);

        // 车上：先打装甲，击穿后的溢出按比例伤到人
        Battler driver = NewPlayer(new ActorStat("soldier1", 5), new TankStat("no5", false));
        int actorHp = driver.actorStat.hp;
        int sp = driver.GetSp();
        // In a tank the pair is armour left and damage minus armour, and the second value is
        // negative while the armour holds. With an sp of 100, 10 damage gives (90, -90), and the
        // crew HP is untouched.
        Assert.Equal((sp - 10, 10 - sp), driver.TakeDamage(10, null));
        Assert.Equal(actorHp, driver.actorStat.hp);
        // The armour is now sp - 10, so sp + 20 damage leaves 30 over: the result is (0, 30).
        Assert.Equal((0, 30), driver.TakeDamage(sp + 20, null));
        // Only OverflowToActorRate of the 30 reaches the crew member, and the int cast truncates
        // it.
        Assert.Equal(actorHp - (int)(30 * BattleTuning.OverflowToActorRate), driver.actorStat.hp);
        Assert.True(driver.IsTankEmptySp());
    }

    [Fact]
    public void Shield_TakesDamageFirst()
    {
        ActorStat actor = new ActorStat("main1", 5);
        // The fourth constructor argument comes back later as affixStar 2; slot 4 holds the armour
        // item.
        actor.equiped[4] = new ItemInstance("ar_0001", 1, false, 2);
        actor.equiped[4].affixId = BuffID.affix_poshi;
        Battler hunter = NewPlayer(actor);
        Battler enemy = NewEnemy("en_0001");
        int hp = hunter.GetHp();
        // The shield value of 10 comes with this armour.
        Assert.Equal(10, hunter.GetShield());

        // 护甲挡住小于盾值的伤害
        Apply(new DamageInput(6, enemy, hunter, DamageType.Normal));
        // 6 damage is below the shield of 10, so HP is unchanged and the item keeps its id.
        Assert.Equal(hp, hunter.GetHp());
        Assert.Equal("ar_0001", actor.equiped[4].id);

        // 打穿：护甲换成破护甲（词条留着），剩下的伤害打到人
        Apply(new DamageInput(25, enemy, hunter, DamageType.Normal));
        // 25 damage against a shield of 10 leaves 15 for HP.
        Assert.Equal(hp - 15, hunter.GetHp());
        Assert.Equal("ec_5000", actor.equiped[4].id);
        Assert.Equal(BuffID.affix_poshi, actor.equiped[4].affixId);
        Assert.Equal(2, actor.equiped[4].affixStar);

        // 敌人的护盾被逐次削减
        enemy.shield = 20;
        // The enemy's shield is a plain field used up hit by hit. 15 damage leaves shield 5 and HP
        // 40. The next 12 uses the remaining 5 and passes 7, so 40 becomes 33.
        Apply(new DamageInput(15, hunter, enemy, DamageType.Normal));
        Assert.Equal(5, enemy.shield);
        Assert.Equal(40, enemy.GetHp());
        Apply(new DamageInput(12, hunter, enemy, DamageType.Normal));
        Assert.Equal(0, enemy.shield);
        Assert.Equal(33, enemy.GetHp());
    }

    [Fact]
    public void Buffs_KeepTurnsAndIntensity()
    {
        Battler enemy = NewEnemy("en_0001");

        // 燃烧：强度 = 伤害 × 0.3；再挂取较长的回合，弱的一份减半叠上
        BuffInstance bi = enemy.AddBuff(BuffID.ranshao, 2, 100);
        // 100 × 0.3 = 30 intensity for 2 turns.
        Assert.Equal((BuffID.ranshao, 2, 30), (bi.id, bi.turnLeft, bi.intensity));
        // 20 × 0.3 = 6 is the weaker share, so half of it (3) is added: 33. Turns stay at max(2,
        // 1) = 2.
        enemy.AddBuff(BuffID.ranshao, 1, 20);
        Assert.Equal((2, 33), (bi.turnLeft, bi.intensity));
        // 200 × 0.3 = 60 is now the stronger share, so the old 33 is halved to 16 (integer
        // division) and added to 60. The turns become 3.
        enemy.AddBuff(BuffID.ranshao, 3, 200);
        Assert.Equal((3, 16 + 60), (bi.turnLeft, bi.intensity));
        // 燃烧与冰冻互斥
        Assert.Null(enemy.AddBuff(BuffID.bingdong, 2, 100));

        // 带强度的：累加后按配置上限截断
        enemy.AddBuffWithIntensity(BuffID.hitDown, 2, 2);
        // Asking for 10 more turns and 202 total intensity ends at 5 turns and 99, so the
        // configuration bounds both values.
        BuffInstance hd = enemy.AddBuffWithIntensity(BuffID.hitDown, 10, 200);
        Assert.Equal((5, 99), (hd.turnLeft, hd.intensity));
        // An id with no configuration yields null.
        Assert.Null(enemy.AddBuffWithIntensity("affix_unknown", 1, 1));

        // 简单叠加回合；减到 0 就移除
        enemy.AddBuffSimple(BuffID.liuxue, 1);
        // AddBuffSimple adds turns together: 1 + 2 = 3.
        enemy.AddBuffSimple(BuffID.liuxue, 2);
        Assert.Equal(3, enemy.GetBuffNum(BuffID.liuxue).turnLeft);
        // ReduceBuff returns the buff while turns remain, and null once the turns reach 0 and the
        // buff is removed.
        Assert.Equal(1, enemy.ReduceBuff(BuffID.liuxue, 2).turnLeft);
        Assert.Null(enemy.ReduceBuff(BuffID.liuxue, 1));
        Assert.Null(enemy.GetBuff(BuffID.liuxue));

        // 回合末触发：减一回合、强度衰减到 80%
        bool done = false;
        // The trigger runs as a battle step, so RunUntil waits for its callback. Turns go from 3
        // to 2, and intensity from 76 to 60 (76 × 0.8 = 60.8, truncated).
        enemy.OnTirggerBuff(bi, () => done = true);
        RunUntil(() => done);
        Assert.Equal((2, 60), (bi.turnLeft, bi.intensity));

        // remark 里的数值
        enemy.AddBuff(BuffID.juji, 1).remark = "3-x";
        // The remark "3-x" splits on '-' into 3 and 0, with the part that is not a number read as
        // 0. GetBuffRemarkValue also gives 0 for this remark.
        Assert.Equal(new[] { 3, 0 }, enemy.GetBuffRemarkValueArr(BuffID.juji));
        Assert.Equal(0, enemy.GetBuffRemarkValue(BuffID.juji));
    }

    [Fact]
    public void HitAndMiss_FollowTheRates()
    {
        Battler hunter = NewPlayer(new ActorStat("main1", 5));
        Battler enemy = NewEnemy("en_0001");
        // Counts misses among 400 new DamageInputs against enemy; each construction draws a new
        // roll from the seeded generator.
        Func<BattleCommand, int> misses = bc => Enumerable.Range(0, 400).Count(_ => new DamageInput(bc, enemy).isMiss);
        BattleCommand hands = BattleCommand.NewForHumanWeapon(hunter, null);
        hands.targets.Add(enemy);

        // 基础：怪物配置的闪避率 0 加上等级差，几乎都打中
        int baseMiss = misses(hands);
        // Up to 10% misses are allowed for random spread.
        Assert.InRange(baseMiss, 0, 40);
        // Of 20 rolls, every hit has to deal positive damage.
        foreach (DamageInput di in Enumerable.Range(0, 20).Select(_ => new DamageInput(hands, enemy)).Where(d => !d.isMiss))
        {
            Assert.True(di.damage > 0);
        }

        // 命中下降（-0.5）：约一半落空
        hunter.AddBuffWithIntensity(BuffID.hitDown, 2, 1);
        // Wide bounds around 200 of 400, so the seeded spread fits.
        Assert.InRange(misses(hands), 150, 260);
        hunter.RemoveBuff(BuffID.hitDown);

        // 地下的敌人谁都打不到；空中的敌人只有近身武器打不到
        hunter.actorStat.equiped[0] = new ItemInstance("wp_0001", 1, false);
        BattleCommand gun = BattleCommand.NewForHumanWeapon(hunter, hunter.actorStat.equiped[0]);
        // Written straight into battleBuffDic, which skips AddBuff and its rules.
        enemy.battleBuffDic[BuffID.UnderTheGround] = new BuffInstance { id = BuffID.UnderTheGround, turnLeft = 1, intensity = 1 };
        Assert.Equal(400, misses(gun));
        enemy.RemoveBuff(BuffID.UnderTheGround);
        enemy.battleBuffDic[BuffID.InTheSky] = new BuffInstance { id = BuffID.InTheSky, turnLeft = 1, intensity = 1 };
        Assert.InRange(misses(gun), 0, 40);
        // Edits the shared item data; the next misses() call reads wp_0001 as a close weapon.
        DataUtil.itemDataDic["wp_0001"].weaponDistanceType = WeaponDestanceType.Close;
        Assert.Equal(400, misses(gun));

        // 打自己人不会落空
        hunter.AddBuffWithIntensity(BuffID.hitDown, 2, 1);
        // A target on the attacker's own side, here the attacker itself, never misses, even under
        // hitDown.
        Assert.False(new DamageInput(hands, hunter).isMiss);
    }

    [Fact]
    public void CommandPages_PageThroughSkillsWeaponsTankWeaponsAmmoAndItems()
    {
        ActorStat actor = new ActorStat("main1", 5);
        // Four skills, of which only hunter_0002 and soldier_0002 reach the menu, as the
        // assertions below show.
        actor.skills = new List<SkillInstance> { new SkillInstance("hunter_0002"), new SkillInstance("soldier_0001"), new SkillInstance("soldier_0002"), new SkillInstance("dog_0003") };
        TankStat tank = new TankStat("no5", false);
        // Three stacks of the same shell with counts 2, 1 and 5, in that order.
        tank.ammos.AddRange(new[] { new ItemInstance("am_0003", 2, false), new ItemInstance("am_0003", 1, false), new ItemInstance("am_0003", 5, false) });
        Save.items.Add(new ItemInstance("it_0001", 3, false));
        // zhaozehuami does not show on the battle item page; only it_0001 does.
        Save.items.Add(new ItemInstance("zhaozehuami", 1, false));
        Battler hunter = NewPlayer(actor, tank);

        // 特技：自动/羁绊/修理类不进菜单；猎人特技在车上借第一件战车武器出手
        var (skills, skillPages) = hunter.GetBattleCommandPageSkill(1, 1);
        // Each GetBattleCommandPage* call takes a zero-based page index and a page size, and
        // returns that page's commands with the page count. Here page 1 of size 1 holds
        // soldier_0002.
        Assert.Equal(2, skillPages);
        BattleCommand snipe = hunter.GetBattleCommandPageSkill(0, 1).Item1.Single();
        // In a tank the hunter skill becomes a TankWeapon command from tm_0001 that carries the
        // skill, with no originSkillForUseTime. A human skill points that field at its own
        // SkillInstance.
        Assert.Equal((BattleCommanType.TankWeapon, "tm_0001", "hunter_0002"), (snipe.originType, snipe.originId, snipe.skillInstance.id));
        Assert.Null(snipe.originSkillForUseTime);
        Assert.Equal("soldier_0002", skills.Single().originId);
        Assert.Equal(BattleCommanType.HumanSkill, skills[0].originType);
        Assert.Same(skills[0].skillInstance, skills[0].originSkillForUseTime);

        // 战车武器：按孔位，第二页是 2 号孔的副炮（3 连发）
        var (weapons, weaponPages) = hunter.GetBattleCommandPageTankWeapon(1, 1);
        Assert.Equal(2, weaponPages);
        // The second page holds ts_0001 from hole 1, with 3 shots.
        Assert.Equal(("ts_0001", 1, 3), (weapons[0].originId, weapons[0].holeIndex, weapons[0].originTimes));
        // The attack page in a tank lists both tank weapons.
        Assert.Equal(2, hunter.GetBattleCommandPageAtk(0, 5).Item1.Count);

        // 炮弹：两个一页
        var (ammo, ammoPages) = hunter.GetBattleCommandPageAmmo(1, 2);
        // Three stacks at two per page: page 1 holds only the third stack, with count 5.
        Assert.Equal(2, ammoPages);
        Assert.Equal(5, ammo.Single().itemInstance.num);
        Assert.Equal(BattleCommanType.TankAmmo, ammo[0].originType);

        // 道具：只有战斗中能用的
        var (items, itemPages) = hunter.GetBattleCommandPageItem(0, 4);
        Assert.Equal(1, itemPages);
        Assert.Equal(("it_0001", AttackRange.SingleFriend), (items.Single().originId, items[0].originRange));

        // 下车后：人类武器页，没装武器就是徒手
        hunter.tankStat = null;
        // With tankStat null the battler counts as on foot, and the attack page switches to human
        // weapons.
        var (atk, atkPages) = hunter.GetBattleCommandPageAtk(0, 3);
        Assert.Equal(1, atkPages);
        Assert.Equal(("徒手", BattleCommanType.HumanWeapon), (atk.Single().bcText, atk[0].originType));
        Assert.Empty(hunter.GetBattleCommandPageAmmo(0, 2).Item1);
        actor.equiped[0] = new ItemInstance("wp_0001", 1, false);
        actor.equiped[2] = new ItemInstance("wp_0001", 1, false);
        // Weapons in slots 0 and 2 at one per page give 2 pages.
        Assert.Equal(2, hunter.GetBattleCommandPageAtk(0, 1).Item2);
        Assert.Equal(2, hunter.GetBattleCommandPageOthers(0, 3).Item1.Count);

        // 指令可用性：坏掉的武器、打光的弹药、次数用完的特技
        hunter.tankStat = tank;
        BattleCommand main = hunter.GetBattleCommandPageTankWeapon(0, 1).Item1[0];
        Assert.True(main.CheckCanUse(false));
        // An empty hole disables the command. After a refill to 3, the Broken state still disables
        // it.
        tank.holes[0].ammoNum = 0;
        Assert.False(main.CheckCanUse(false));
        tank.holes[0].ammoNum = 3;
        tank.holes[0].tankSituation = TankEquipSituation.Broken;
        Assert.False(main.CheckCanUse(false));
        Assert.False(BattleCommand.NewForAmmo(hunter, tank.ammos[0]).CheckCanUse(false));
        // No uses left disables the skill command.
        skills[0].skillInstance.useTimesLeft = 0;
        Assert.False(skills[0].CheckCanUse(false));
    }

    //===================================BaseAtkAction===================================
    class RecordingAction : BaseAtkAction, I_Action
    {
        /// <summary>
        /// Records the order in which BaseAtkAction calls the overridden hooks. Every animation
        /// hook finishes at once, so the order can be checked without real waits.
        /// </summary>
        internal readonly List<string> steps = new List<string>();
        internal readonly List<DamageInput> inputs = new List<DamageInput>();
        /// <summary>
        /// Stays -1 until HandleDefAnim runs, then holds the target's HP during the defence
        /// animation.
        /// </summary>
        internal int hpSeenAtDefence = -1;

        public void Excute(BattleCommand bc, UnityAction onfinish)
        {
            // The third delegate is logged as "firepos", which shows when the fire-position step
            // runs.
            OnExcute(bc, onfinish, () => steps.Add("firepos"));
        }

        public override void HandleTargets(UnityAction onfinish)
        {
            // Logs the target count only after the base selection has finished, then continues the
            // chain.
            base.HandleTargets(() => { steps.Add("targets:" + bc.targets.Count); onfinish(); });
        }

        public override void HandleFireAnim(UnityAction onfinish)
        {
            steps.Add("fire");
            onfinish();
        }

        public override void HandleFlyAnim(Battler target, UnityAction onfinish)
        {
            steps.Add("fly");
            onfinish();
        }

        public override void HandleDefAnim(Battler target, DamageInput damageInput, UnityAction onfinish)
        {
            steps.Add("def");
            inputs.Add(damageInput);
            hpSeenAtDefence = target.GetHp();
            onfinish();
        }

        public override void HandleDamage(UnityAction onfinish, int handleIndex)
        {
            steps.Add("damage" + handleIndex);
            // handleIndex is logged before the base method settles that hit.
            base.HandleDamage(onfinish, handleIndex);
        }
    }

    [Fact]
    public void OnExcute_RunsTargetsFireFlyDefenceDamageInOrderAndCallsBack()
    {
        Battler driver = NewPlayer(new ActorStat("main1", 5), new TankStat("no5", false));
        // boss_0001 starts at 300 HP, per the assertions below, and is made active before the
        // action picks targets.
        Battler enemy = NewEnemy("boss_0001");
        enemy.gameObject.SetActive(true);
        // Two shells while the command asks for 3 shots; FixOriginTimesByAmmoNum lowers the shots
        // to the ammo count.
        driver.tankStat.holes[0].ammoNum = 2;
        BattleCommand bc = BattleCommand.NewForTankWeapon(driver, driver.tankStat.holes[0], 0);
        bc.originTimes = 3;
        ActionUtil.FixOriginTimesByAmmoNum(bc);
        Assert.Equal(2, bc.originTimes);

        RecordingAction action = new GameObject("action").AddComponent<RecordingAction>();
        // needAmmo makes each shot spend hole ammo, so ammoNum ends at 0.
        action.needAmmo = true;
        int finished = 0;
        action.Excute(bc, () => finished++);
        RunUntil(() => finished > 0);
        // An extra second of ticks, so a late second callback would still show in finished.
        EngineLoop.Tick(1f);

        // 没选目标：按范围随机选到场上唯一的敌人；每轮开火、飞行、受击；全部演完才结算伤害，回调一次
        Assert.Equal(new[] { "targets:1", "firepos", "fire", "fly", "def", "fire", "fly", "def", "damage0", "damage1", "damage2" }, action.steps);
        Assert.Equal(1, finished);
        Assert.Same(enemy, bc.targets.Single());
        // HP is still 300 during the defence animation; damage lands only in the damage steps
        // after every animation.
        Assert.Equal(300, action.hpSeenAtDefence);
        // The HP lost equals the sum of the recorded inputs that did not miss.
        Assert.Equal(300 - action.inputs.Where(d => !d.isMiss).Sum(d => d.damage), enemy.GetHp());
        Assert.True(enemy.GetHp() < 300);
        Assert.Equal(0, driver.tankStat.holes[0].ammoNum);
    }

    //===================================BuffUtil===================================
    [Fact]
    public void StatusDamage_RanshaoAndAcidTickAndFade()
    {
        Battler enemy = NewEnemy("en_0001");
        enemy.gameObject.SetActive(true);
        enemy.AddBuff(BuffID.ranshao, 2, 30);
        // Runs one buff rule, which finishes through a callback, and waits for that callback.
        Func<Action<UnityAction>, bool> tick = rule =>
        {
            bool done = false;
            rule(() => done = true);
            RunUntil(() => done);
            return done;
        };

        // Burn from 30 damage has intensity 9, so HP goes from 40 to 31. Intensity falls to 7 (9 ×
        // 0.8 = 7.2) with 1 turn left.
        tick(next => BuffUtil.ranshao(enemy, next));
        Assert.Equal(31, enemy.GetHp());
        Assert.Equal((1, 7), (enemy.GetBuffNum(BuffID.ranshao).turnLeft, enemy.GetBuffNum(BuffID.ranshao).intensity));
        tick(next => BuffUtil.ranshao(enemy, next));
        // 31 - 7 = 24. The last turn is used up and the buff removed, so a third tick leaves HP at
        // 24.
        Assert.Equal(24, enemy.GetHp());
        Assert.Null(enemy.GetBuffNum(BuffID.ranshao));
        tick(next => BuffUtil.ranshao(enemy, next));
        Assert.Equal(24, enemy.GetHp());

        // 流血：最大 HP 的 5%，至少 1
        enemy.AddBuffSimple(BuffID.liuxue, 1);
        tick(next => BuffUtil.liuxue(enemy, () => next()));
        // 5% of 40 is 2, so HP goes from 24 to 22.
        Assert.Equal(22, enemy.GetHp());

        // 中酸只伤我方：步行按 HP 上限的百分比
        Battler hunter = NewPlayer(new ActorStat("main1", 5));
        // Two applications; the expected loss below is 2% of max HP, rounded, and at least 1.
        hunter.AddZhongsuan();
        hunter.AddZhongsuan();
        int hp = hunter.GetHp();
        tick(next => BuffUtil.zhongsuan(hunter, next));
        Assert.Equal(hp - Math.Max(1, (int)Math.Round(hunter.GetHpMax() * 2 / 100f)), hunter.GetHp());
        tick(next => BuffUtil.zhongsuan(enemy, next));
        // The enemy's HP stays at 22.
        Assert.Equal(22, enemy.GetHp());
    }

    [Fact]
    public void Affixes_ChangeDamageAsTheirRulesSay()
    {
        Battler hunter = NewPlayer(new ActorStat("main1", 5));
        Battler enemy = NewEnemy("en_0001");

        // 破势：目标 HP ≥ 70% 时每星 +10%
        hunter.AddBuffWithIntensity(BuffID.affix_poshi, 1, 2);
        // Star 2 gives +20%, so 100 becomes 120 while en_0001 is at its full 40 HP. At 20 HP,
        // which is 50%, nothing is added.
        Assert.Equal(120, BuffUtil.affix_poshi(100, hunter, enemy));
        enemy.enemyHp = 20;
        Assert.Equal(100, BuffUtil.affix_poshi(100, hunter, enemy));

        // 热烈：只对原本就是火属性的伤害 ×1.5
        hunter.AddBuffWithIntensity(BuffID.affix_relie, 1, 1);
        Assert.Equal(150, BuffUtil.affix_relie(100, hunter, DamageType.Fire, DamageType.Fire));
        // The fourth argument is the original type: Fire now but Normal originally gives no bonus.
        Assert.Equal(100, BuffUtil.affix_relie(100, hunter, DamageType.Fire, DamageType.Normal));
        Assert.Equal(100, BuffUtil.affix_relie(100, hunter, DamageType.Ice, DamageType.Ice));

        // 先攻：攻击者第一次出手后就用掉
        hunter.AddBuffWithIntensity(BuffID.affix_xiangong, 1, 30);
        // Intensity 30 adds 30% the first time; the buff is then used up, so the second call gives
        // 100.
        Assert.Equal(130, BuffUtil.affix_xiangong(100, hunter, enemy));
        Assert.Equal(100, BuffUtil.affix_xiangong(100, hunter, enemy));

        // 概率词条：按表依次判定，"善"乘倍率，"恶"清零并把那一份记成给目标的回复
        AffixProc.All = new List<AffixProcCfg>
        {
            new AffixProcCfg { id = BuffID.affix_poshi, baseRate = 1f, procDamageMult = 2f },
            new AffixProcCfg { id = BuffID.affix_relie, baseRate = 0f, failHealTargetPct = 0.25f },
        };
        // poshi procs at rate 1 and doubles 100 to 200. relie then fails at rate 0, which zeroes
        // the damage and books 200 × 0.25 = 50 as a pending heal on the target.
        DamageInput di = new DamageInput(100, hunter, enemy, DamageType.Normal);
        Assert.Equal(0, BuffUtil.affixProc(100, hunter, enemy, di));
        Assert.Equal(50, di.healTargetPending);
        hunter.RemoveBuff(BuffID.affix_relie);
        // With relie gone only the doubling applies, and a damage of 0 stays 0.
        Assert.Equal(200, BuffUtil.affixProc(100, hunter, enemy, null));
        Assert.Equal(0, BuffUtil.affixProc(0, hunter, enemy, null));

        // 回复在伤害结算时兑现
        enemy.enemyHp = 30;
        // Zero damage, so only the pending heal of 50 applies. 30 + 50 is held to the maximum of
        // 40.
        di.damage = 0;
        Apply(di);
        Assert.Equal(40, enemy.GetHp());

        // 打穿护甲的燃烧弹：火属性、弹种系数 1.5，车炮攻击力按弹的数值
        Battler driver = NewPlayer(new ActorStat("soldier1", 5), new TankStat("no5", false));
        BattleCommand shell = BattleCommand.NewForAmmo(driver, new ItemInstance("am_0003", 1, false));
        shell.targets.Add(enemy);
        // The first of 20 rolls that is neither a miss nor a crit, so the range below holds.
        DamageInput hit = Enumerable.Range(0, 20).Select(_ => new DamageInput(shell, enemy)).First(d => !d.isMiss && !d.isBaoji);
        Assert.Equal(DamageType.Fire, hit.type);
        // The bounds are (60 - 1) × 0.9 × 1.5 and (60 - 1) × 1.1 × 1.5, that is 79 and 97 after
        // truncation, with one extra below for rounding: 78 to 97.
        Assert.InRange(hit.damage, (int)((60 - 1) * 0.9f * 1.5f) - 1, (int)((60 - 1) * 1.1f * 1.5f));
    }

    [Fact]
    public void LegendRules_DoubleTheEnemysNumbers()
    {
        Battler enemy = NewEnemy("en_0001");
        int hpMax = enemy.GetEnemyHpMax(), def = enemy.GetDef(), atk = enemy.GetEnemyAtk();

        // All four legend buffs are written directly; each of the three stats doubles, and gaosu2
        // doubles its input.
        enemy.battleBuffDic[BuffID.legend_xuexing] = new BuffInstance { id = BuffID.legend_xuexing, turnLeft = 1, intensity = 1 };
        enemy.battleBuffDic[BuffID.legend_tiegu] = new BuffInstance { id = BuffID.legend_tiegu, turnLeft = 1, intensity = 1 };
        enemy.battleBuffDic[BuffID.legend_pohuai] = new BuffInstance { id = BuffID.legend_pohuai, turnLeft = 1, intensity = 1 };
        enemy.battleBuffDic[BuffID.legend_gaosu] = new BuffInstance { id = BuffID.legend_gaosu, turnLeft = 1, intensity = 1 };
        Assert.Equal(hpMax * 2, enemy.GetEnemyHpMax());
        Assert.Equal(def * 2, enemy.GetDef());
        Assert.Equal(atk * 2, enemy.GetEnemyAtk());
        Assert.Equal(2, BuffUtil.legend_gaosu2(1, enemy));

        // 记仇：只有传奇词条是记仇的敌人才挂；挂上后下一次暴击率 +1，用完即没
        BuffUtil.legend_jichou2(enemy);
        Assert.Null(enemy.GetBuffNum(BuffID.legend_jichou));
        enemy.legendAffixId = BuffID.legend_jichou;
        BuffUtil.legend_jichou2(enemy);
        // The +1 boost puts the first read at 1 or more. That read uses the boost up, so the next
        // read is exactly 1 lower.
        float rate = enemy.GetBaojiRate();
        Assert.True(rate >= 1f);
        Assert.Equal(rate - 1f, enemy.GetBaojiRate(), 3);
    }

    [Fact]
    public void Counters_FanjiAndJichouOncePerTurn()
    {
        TankStat tank = new TankStat("no5", false);
        // Computer slot 0 gets fanji at star 30. Slot 1 gets a new tc_0001 with jichou at star 2,
        // from the constructor's fourth argument.
        tank.computer[0].affixId = BuffID.affix_fanji;
        tank.computer[0].affixStar = 30;
        tank.computer[1] = new ItemInstance("tc_0001", 1, false, 2);
        tank.computer[1].affixId = BuffID.affix_jichou;
        Battler driver = NewPlayer(new ActorStat("main1", 5), tank);
        Battler enemy = NewEnemy("en_0001");
        enemy.gameObject.SetActive(true);

        // 反击：被敌人打后用第一件战车武器打回去，插到指令队列最前；一回合一次
        BuffUtil.affix_fanji(enemy, driver);
        // The counter becomes its own commanding entry, holding one command from tm_0001 aimed at
        // the attacker and not set by the player.
        var first = bm.commandingBattlers.Single();
        Assert.Same(driver, first.battler);
        BattleCommand counter = first.commands.Single();
        Assert.Equal(("tm_0001", false), (counter.originId, counter.isPlayerSet));
        Assert.Same(enemy, counter.targets.Single());
        // A second counter in the same turn is refused while fanjiFlag is on the driver.
        BuffUtil.affix_fanji(enemy, driver);
        Assert.Single(bm.commandingBattlers);
        // Turn end removes fanjiFlag, so the next counter queues a second entry.
        BuffUtil.ClearOnBattlerTurnEnd();
        Assert.Null(driver.GetBuffNum(BuffID.fanjiFlag));
        BuffUtil.affix_fanji(enemy, driver);
        Assert.Equal(2, bm.commandingBattlers.Count);

        // 记仇：受击挂上电脑词条星数那么多次，每次暴击判定用掉一次（+1）
        BuffUtil.affix_jichou2(driver);
        // Star 2 gives two charges. This read uses the first, hence the -1; the next read uses the
        // second, and the one after sees the base rate.
        float baseRate = driver.GetBaojiRate() - 1f;
        Assert.Equal(baseRate + 1f, driver.GetBaojiRate(), 3);
        Assert.Equal(baseRate, driver.GetBaojiRate(), 3);
    }
}
