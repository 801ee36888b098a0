/*
 * Represents one unit in a turn-based battle. The unit is either a local player actor, a remote
 * teammate or PVP opponent built from another player's save, or an enemy built from its config.
 * Each init method fills in the unit's stats and, when it has one, resolves its tank and builds a
 * child object named TankInstance; it then sets the sprite and anchor positions and applies the
 * starting buffs. All buff methods share battleBuffDic: they add, stack, reduce or remove entries
 * and report each change to BattleEventLog and TeamBattleClient. Combat getters (HP, defence, hit,
 * miss, crit) read enemyConfig, tankStat or actorStat depending on which is set. Command-page
 * methods build paged BattleCommand lists for the menus, and the animation methods run short
 * coroutines that always end by calling their onfinish callback. One of the init methods must run
 * before anything else, because the cached SpriteRenderer and the stats are only set there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

//贴图和动效控制器
public class Battler : MonoBehaviour
{

    //----------------------------------- 基础属性 -----------------------------------
    public BattlerTeam battlerTeam;
    /// <summary>
    /// For enemies this is the config key read by InitForEnemy and GetBattlerName; actor units take
    /// their identity from actorStat.id instead.
    /// </summary>
    public string id;
    public int battleSeq;
    public bool isSummon;
    /// <summary>
    /// Holds the sort value passed to the init methods; this class only stores it.
    /// </summary>
    internal int sort;
    /// <summary>
    /// Set only for actor units, local or remote. GetHp, TakeDamage, GetDef, GetHit and several
    /// other getters test this field rather than battlerTeam to tell an actor from an enemy, so PVP
    /// opponents on the Enemy team still count as actors there.
    /// </summary>
    internal ActorStat actorStat;
    /// <summary>
    /// Non-null while the actor rides a tank, and most stat getters then read the tank instead of
    /// the actor. The init methods clear it when the tank is Broken or has no usable carrier
    /// config, and OnChangeUpdown sets or clears it when the unit gets on or off.
    /// </summary>
    internal TankStat tankStat;
    /// <summary>
    /// Save of the player who owns a remote unit; it is null for local units. Item pages and
    /// mounting read this save when it is set and fall back to the local save when it is not.
    /// </summary>
    internal SavePlayer remoteSpOwner;

    internal EnemyConfig enemyConfig;
    internal ActorConfig actorConfig;
    internal string battlerName;

    internal Vector3 initLocalPos;

    //---------------- 敌人用的数据属性 ----------------
    public int enemyHp;
    /// <summary>
    /// Raw config hpMax set by InitForEnemy; GetHpRate divides by it, while GetEnemyHpMax returns a
    /// separately scaled value.
    /// </summary>
    internal int enemyHpMax;
    /// <summary>
    /// Base turn-order speed, set at init and re-rolled each time RandomSpeed is called.
    /// </summary>
    internal int speed;

    /// <summary>
    /// Battle sprites for the unit. Index 0 is the standing pose, which UpdateSprite and
    /// InitForEnemy use, and HandlePlayerEmptyCoroutine switches to index 1 for the strike.
    /// </summary>
    internal Sprite[] battleArr;
    internal int actionTimersLeft;
    internal int lastActionCommanIndex;

    //---------------- 内部界面组件 ----------------         
    internal GameObject targetCursor;
    internal GameObject currentFlag;
    /// <summary>
    /// Cached by the init methods; UpdateSprite, ChangeSprite and SetBattlePosture use it without a
    /// null check.
    /// </summary>
    private SpriteRenderer spriteRenderer;




    //圆心点
    internal Vector3 centerPos;
    //出生点
    internal Vector3 startPos;

    /// <summary>
    /// Buffs keyed by buff id, with at most one instance per id. The add methods stack onto an
    /// existing entry instead of adding a second one, and InitForEnemy replaces the whole
    /// dictionary.
    /// </summary>
    internal Dictionary<string, BuffInstance> battleBuffDic = new Dictionary<string, BuffInstance>();

    /// <summary>
    /// Only read by GetShield for non-player units; players take their shield from armour slot 4
    /// instead.
    /// </summary>
    internal int shield; //盾值

    /// <summary>
    /// Above zero, this picks the StarConfig factors in GetEnmeyDataPower and makes GetBattlerName
    /// build the starred, colour-coded name.
    /// </summary>
    internal int legendLevel;
    /// <summary>
    /// Copied from the save in InitForEnemy; it feeds DataUtil.GetZhoumuPower unless a caller asks
    /// for the legend factor only.
    /// </summary>
    internal int zhoumuNum;
    internal string legendAffixId;
    internal bool isLegendLevelUp;

    //大回合统计：本大回合内该单位受到的伤害（击杀判定依据）
    internal int hpLoseThisBigTurn;
    //大回合统计：本大回合该单位对"敌方"造成的伤害总和
    internal int causeDamageThisBigTurn;
    //kill_count 词条统计：本大回合该单位击杀敌方单位的数量
    internal int killNumThisBigTurn;
    //战斗开局血量（战斗结束做"血量减少比率"用）
    internal int playerStartHp;


    //---------------- 战斗用的属性 ----------------    
    internal bool isRangeSelect; //范围选择标志


    //===================================初始化相关函数===================================
    /// <summary>
    /// 我方初始化方法
    /// </summary>
    /// <param name="actorStat"></param>
    /// <param name="sort"></param>
    public void InitForPlayer(ActorStat actorStat, int sort)
    {
        // Sets up a local player actor. The tank has to be resolved before speed is read, and the
        // TankInstance child must exist and be named before RefreshTankMaoyanAnim runs, because
        // that method finds the tank by that name.
        this.actorStat = actorStat;
        // Stores the HP at battle start; GetHpLoseRateForThisBattle measures the HP lost against
        // this value.
        playerStartHp = actorStat.hp;

        // An empty tankId means the actor fights on foot. Otherwise the tank is looked up in the
        // local save.
        tankStat = string.IsNullOrEmpty(actorStat.tankId) ? null : SaveManager.GetSavePlayer().GetTankStatById(actorStat.tankId);
        // 已上车的坦克已损坏：下车（tankStat=null）
        if (tankStat != null && tankStat.tankSituation == TankEquipSituation.Broken)
        {
            tankStat = null;
        }

        //初始化战斗所需的属性（速度可能受损坏状态影响，放在车辆解析之后取）
        speed = this.actorStat.GetSpeed();
        // 战斗名走「显示名」逻辑
        battlerName = ActorNameLookup.Of(actorStat.id);
        // Config for the actor; UpdateSprite later reads the dead sprite from it.
        actorConfig = DataUtil.GetActorConfigForBattle(actorStat.id);
        battleArr = ActorSkinResolver.Of(actorStat.id).Battle;

        //生成战车实例
        if (tankStat != null)
        {
            // 按底盘 dipanId 解析载体；查不到则按步行参战
            TankConfig tankConfig = null;
            string carrierId = tankStat.dipanId;
            if (!string.IsNullOrEmpty(carrierId))
            {
                // A failed TryGetValue leaves tankConfig null, so the fallback and the
                // walk-on-foot check below both see it.
                DataUtil.tankConfigDic.TryGetValue(carrierId, out tankConfig);
                if (tankConfig == null && carrierId.StartsWith("taxi_")) { // taxi_ 具体款没有载体时复用基础 taxi_01 载体
                    DataUtil.tankConfigDic.TryGetValue("taxi_01", out tankConfig);
                }
            }
            if (tankConfig == null)
            {
                tankStat = null; // 底盘载体不可用 → 步行参战
            }
            else
            {
                // The copy starts inactive so SetTankInstance can assemble the parts before it
                // first renders; it is only shown after that.
                GameObject tempGameobj = GameObject.Instantiate(tankConfig.gameObject);
                tempGameobj.transform.SetParent(this.transform);
                tempGameobj.transform.localPosition = Vector3.zero;
                tempGameobj.gameObject.SetActive(false);
                tempGameobj.name = "TankInstance";

                TransformUtil.SetTankInstance(tempGameobj, tankStat);//拼装车各部分
                RefreshTankMaoyanAnim();      //刷新车体动画状态
                this.transform.Find("TankInstance").gameObject.SetActive(true);
            }
        }

        // Cached before UpdateSprite, which uses it without a null check. UpdateSprite hides the
        // body sprite while riding, because TankInstance draws the unit.
        spriteRenderer = this.GetComponent<SpriteRenderer>();
        UpdateSprite();

        this.sort = sort;


        // The centre anchor is 0.36 units above the feet, and startPos is the feet position that
        // Offset works from.
        this.centerPos = this.transform.position + new Vector3(0, 0.36f, 0);
        this.startPos = this.transform.position;

        // Runs last, so the equipment and skill buffs are added once the tank and sprite are
        // settled.
        GetBattleStartBuff();
    }

    /// <summary>
    /// [联机集火] 初始化远程备战队友（按其自己的存档）
    /// </summary>
    internal void InitForRemotePlayer(ActorStat actorStat, int sort, SavePlayer remoteSp)
    {
        // Same steps as InitForPlayer, but the tank, name and skin come from the other player's
        // save. A TankInstance already under this object is reused when its chassis sprite
        // matches.
        this.actorStat = actorStat;
        playerStartHp = actorStat.hp;
        remoteSpOwner = remoteSp;

        // The tank is looked up in the remote save, not the local one, since tank ids belong to
        // their owner's save.
        tankStat = string.IsNullOrEmpty(actorStat.tankId) ? null : remoteSp.GetTankStatById(actorStat.tankId);
        if (tankStat != null)
        {
            Debug.Log("[TeamBattle] 远程上车 tankId=" + actorStat.tankId + " id=" + tankStat.id + " dipan=" + tankStat.dipanId + " sp=" + tankStat.sp + " 状态=" + tankStat.tankSituation + " isRent=" + tankStat.isRent);
            if (tankStat.tankSituation == TankEquipSituation.Broken) { Debug.Log("[TeamBattle] 远程战车 Broken → 步行 " + actorStat.id); tankStat = null; }
        }
        else
            Debug.Log("[TeamBattle] 远程无车（步行）" + actorStat.id + " tankId=[" + actorStat.tankId + "]");

        // Speed is read after the Broken check, in the same order as InitForPlayer.
        speed = this.actorStat.GetSpeed();
        // 对方的名字/皮肤走对方自己的存档解析
        if (remoteSp.nameDic != null && remoteSp.nameDic.ContainsKey(actorStat.id))
            battlerName = ActorNameLookup.Of(actorStat.id);
        else
            battlerName = actorStat.id;
        // Skin lookup: when the remote save holds no skin for this actor, remoteSkin stays null
        // and ActorSkinResolver receives null for it.
        actorConfig = DataUtil.GetActorConfigForBattle(actorStat.id);
        string remoteSkin = null;
        if (remoteSp != null && remoteSp.actorSkinDic != null) remoteSp.actorSkinDic.TryGetValue(actorStat.id, out remoteSkin);
        battleArr = ActorSkinResolver.Of(actorStat.id, remoteSkin).Battle;

        if (tankStat != null)
        {
            // 远程战车：按对方存档的底盘 id 复用本机战斗载体，车体外观按对方 dipanId 重渲
            TankConfig tankConfig = null;
            string carrierId = tankStat.dipanId;
            if (!string.IsNullOrEmpty(carrierId))
            {
                DataUtil.tankConfigDic.TryGetValue(carrierId, out tankConfig);
                if (tankConfig == null && carrierId.StartsWith("taxi_")) {
                    DataUtil.tankConfigDic.TryGetValue("taxi_01", out tankConfig);
                }
            }
            if (tankConfig == null || tankConfig.gameObject == null)
            {
                Debug.Log("[TeamBattle] 远程战车底盘配置不可用 dipan=" + carrierId + " → 步行上场");
                tankStat = null; // 载体不可用时按步行参战
            }
            else
            {
                // An existing TankInstance child is only reused when the sprite name of its first
                // SpriteRenderer equals that of the carrier prefab. For example, a clone carrying
                // another chassis's sprite fails the check and is rebuilt.
                Transform reuse = transform.Find("TankInstance");
                bool dipanMatches = false;
                string planeName = null, carrierName = null;
                if (reuse != null)
                {
                    var planeSr = reuse.GetComponentInChildren<SpriteRenderer>(true);
                    if (planeSr != null && planeSr.sprite != null) planeName = planeSr.sprite.name;
                    var carrierSr = tankConfig.gameObject.GetComponentInChildren<SpriteRenderer>(true);
                    if (carrierSr != null && carrierSr.sprite != null) carrierName = carrierSr.sprite.name;
                    dipanMatches = !string.IsNullOrEmpty(planeName) && planeName == carrierName;
                }
                // Reuse path: the copy is shown, reassembled from the remote tank stats, and then
                // re-skinned part by part by SkinRemoteTank.
                if (reuse != null && dipanMatches)
                {
                    reuse.gameObject.SetActive(true);
                    TransformUtil.SetTankInstance(reuse.gameObject, tankStat);
                    RefreshTankMaoyanAnim();
                    SkinRemoteTank(reuse, tankStat);
                }
                else if (tankConfig != null && tankConfig.gameObject != null)
                {
                    // 底盘载体不匹配时重建
                    if (reuse != null)
                    {
                        Debug.Log("[TeamBattle] 远程底盘与克隆载体不同（" + planeName + " vs " + carrierName + "）→ 重建远程战车 " + carrierId);
                        // The old copy is hidden at once, because Destroy only removes the object
                        // at the end of the frame.
                        reuse.gameObject.SetActive(false);
                        Destroy(reuse.gameObject);
                    }
                    else
                    {
                        Debug.Log("[TeamBattle] 远程战车无克隆载体可复用 → 重建 " + carrierId);
                    }
                    // Rebuild path: same assembly as InitForPlayer, from the carrier prefab of the
                    // remote chassis.
                    var tempGameobj = Instantiate(tankConfig.gameObject);
                    tempGameobj.transform.SetParent(transform);
                    tempGameobj.transform.localPosition = Vector3.zero;
                    tempGameobj.gameObject.SetActive(false);
                    tempGameobj.name = "TankInstance";
                    TransformUtil.SetTankInstance(tempGameobj, tankStat);
                    RefreshTankMaoyanAnim();
                    tempGameobj.SetActive(true);
                    reuse = tempGameobj.transform;
                }
                // In both paths reuse is set here. The diagnostic log records which sprite,
                // sorting layer and parent chain ended up on screen.
                if (reuse != null)
                {
                    var srCheck = reuse.GetComponentInChildren<SpriteRenderer>(true);
                    Debug.Log("[TeamBattle] 远程坦克实例 name=" + reuse.name + " active=" + reuse.gameObject.activeSelf + " child=" + reuse.childCount + " sprite=" + (srCheck == null ? "null" : srCheck.sprite == null ? "无图" : srCheck.sprite.name) + " scale=" + reuse.localScale.ToString("F2") + " SRlayer=" + (srCheck == null ? "?" : srCheck.sortingLayerName + "/" + srCheck.sortingOrder) + " 父链=" + (transform.parent != null ? transform.parent.name + "/" + transform.name : transform.name));
                    // Battle-start tank initialisation runs only for remote tanks here.
                    // Local tanks get it at the battle start, after InitForPlayer.
                    tankStat.InitOnBattleStart(actorStat);
                }
                else
                {
                    Debug.Log("[TeamBattle] 远程坦克 TankInstance 未找到（坦克无效）");
                    tankStat = null;
                }
            }
        }

        // 远程步行不得残留克隆载体上的 TankInstance
        if (tankStat == null)
        {
            // After the tank step, a remote unit on foot must not keep a TankInstance child, or
            // both it and the body sprite would show.
            var leftTank = transform.Find("TankInstance");
            if (leftTank != null)
            {
                Debug.Log("[TeamBattle] 远程步行：移除克隆残留 TankInstance " + actorStat.id);
                Destroy(leftTank.gameObject);
            }
        }

        spriteRenderer = this.GetComponent<SpriteRenderer>();
        UpdateSprite();

        this.sort = sort;

        this.centerPos = this.transform.position + new Vector3(0, 0.36f, 0);
        this.startPos = this.transform.position;

        // Mirroring runs after the sprite and tank are in place, so it flips every renderer,
        // including the tank parts.
        if (battlerTeam == BattlerTeam.Enemy)
        {
            // PVP：对手单位整棵渲染子树沿 X 轴镜像，朝右。此为纯视觉镜像，不影响移动/攻击逻辑。
            MirrorVisualsForEnemySide();
        }

        GetBattleStartBuff();
    }

    private void MirrorVisualsForEnemySide()
    {
        // Inactive renderers are included too, so a tank part shown later is already mirrored.
        var srs = GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < srs.Length; i++)
        {
            var sr = srs[i];
            if (sr == null) continue;
            // Mirroring flips each renderer and negates its local X and Y/Z rotation; the unit's own
            // root is only flipped and keeps its place. Calling this twice restores the original look.
            sr.flipX = !sr.flipX;
            Transform t = sr.transform;
            // Flip, position and rotation example: a child at local x 0.4 with z rotation 10 ends
            // at x -0.4 with z rotation -10. The root only flips its sprite.
            if (t == transform) continue;
            Vector3 lp = t.localPosition;
            t.localPosition = new Vector3(-lp.x, lp.y, lp.z);
            Vector3 e = t.localEulerAngles;
            t.localEulerAngles = new Vector3(e.x, -e.y, -e.z);
        }
        Debug.Log("[PVP] 对手单位已镜像（朝右）：" + (actorStat != null ? actorStat.id : id) + " 渲染器数=" + srs.Length);
    }

    private void SkinRemoteTank(Transform ti, TankStat remoteTank)
    {
        // Re-skins a reused TankInstance so it looks like the remote tank. It resolves the carrier
        // with the same taxi_01 fallback as the init methods and returns quietly when no carrier
        // is found.
        if (remoteTank == null || string.IsNullOrEmpty(remoteTank.dipanId)) return;
        TankConfig remoteTankConfig = null;
        DataUtil.tankConfigDic.TryGetValue(remoteTank.dipanId, out remoteTankConfig);
        if (remoteTankConfig == null && remoteTank.dipanId.StartsWith("taxi_"))
            DataUtil.tankConfigDic.TryGetValue("taxi_01", out remoteTankConfig);
        if (remoteTankConfig == null || remoteTankConfig.gameObject == null) return;
        // 底盘外观：换成对方底盘贴图
        var srPlaneC = ti.GetComponentInChildren<SpriteRenderer>(true);
        var srCarrierC = remoteTankConfig.gameObject.GetComponentInChildren<SpriteRenderer>(true);
        if (srPlaneC != null && srCarrierC != null && srCarrierC.sprite != null)
        {
            srPlaneC.sprite = srCarrierC.sprite;
            srPlaneC.sortingOrder = srCarrierC.sortingOrder;
        }
        // 弹孔与装备按对方 itemType 换件
        for (int i = 0; i < remoteTank.holes.Length; i++)
        {
            ItemInstance ii = remoteTank.holes[i];
            string itemTag = null;
            if (ii != null)
            {
                if (ii.itemType == ItemType.TankMain) itemTag = "Main";
                else if (ii.itemType == ItemType.TankSecond) itemTag = "Second";
                else if (ii.itemType == ItemType.TankSpecial) itemTag = "Special";
            }
            Transform host = ti.Find("hole" + (i + 1));
            if (host == null) continue;
            if (itemTag == null)
            {
                foreach (Transform c in host) c.gameObject.SetActive(false);
                host.gameObject.SetActive(false);
                continue;
            }
            Transform ls = TransformUtil.FindHolePart(host, itemTag);
            Transform carrierHost = remoteTankConfig.gameObject.transform.Find("hole" + (i + 1));
            Transform rs = carrierHost == null ? null : TransformUtil.FindHolePart(carrierHost, itemTag);
            // If either the local part or the carrier's part is missing, the slot stays visible
            // but every part under it is hidden, so no wrong part shows.
            if (ls == null || rs == null)
            {
                host.gameObject.SetActive(true);
                foreach (Transform c in host) c.gameObject.SetActive(false);
                Debug.LogWarning("[TeamBattle] 远程坦克孔" + (i + 1) + " 外观缺失 ls=" + (ls == null ? "null" : ls.name) + " rs=" + (rs == null ? "null" : rs.name) + " 底盘=" + remoteTank.dipanId);
                continue;
            }
            var rsSr = rs.GetComponent<SpriteRenderer>();
            var lsSr = ls.GetComponent<SpriteRenderer>();
            // All parts are hidden first and then only the matching part is shown, taking the
            // carrier's sprite and sorting order.
            foreach (Transform c in host) c.gameObject.SetActive(false);
            ls.gameObject.SetActive(true);
            host.gameObject.SetActive(true);
            if (lsSr != null)
            {
                lsSr.enabled = true;
                if (rsSr != null && rsSr.sprite != null)
                {
                    lsSr.sprite = rsSr.sprite;
                    lsSr.sortingOrder = rsSr.sortingOrder;
                }
            }
        }
        // Builds a one-line summary of each filled slot, with its id, type and whether it is
        // shown, for the log.
        string holeInfo = "";
        for (int i = 0; i < remoteTank.holes.Length; i++)
        {
            ItemInstance ii = remoteTank.holes[i];
            if (ii != null)
            {
                Transform h = ti.Find("hole" + (i + 1));
                bool shown = h != null && h.gameObject.activeSelf;
                holeInfo += " [孔" + (i + 1) + ":" + ii.id + ":" + ii.itemType + (shown ? "显" : "隐") + "]";
            }
        }
        Debug.Log("[TeamBattle] 远程坦克外观替换 -> " + remoteTank.dipanId + holeInfo);
    }

    //===================================战前相关函数===================================
    internal void GetBattleStartBuff()
    {
        // Slots 0 to 2 hold hand weapons, as GetBattleCommandPageAtk shows, so only slots from 3
        // on give start buffs. An affix adds one turn at the affix star as intensity, and item
        // startBuff entries go through AddBuff with their num as the turn count.
        for (int i = 3; i < actorStat.equiped.Length; i++)
        {
            var itemInstance = actorStat.equiped[i];
            if (itemInstance != null)
            {
                //存在装备效果
                if (!string.IsNullOrEmpty(itemInstance.affixId))
                {
                    AddBuffWithIntensity(itemInstance.affixId, 1, itemInstance.affixStar);
                }

                if (DataUtil.TryGetItemData(itemInstance.id, out var itemdata)) // ⭐装备也有战前buff
                {
                    if (itemdata.startBuff != null && itemdata.startBuff.Count > 0)
                    {
                        foreach (var sic in itemdata.startBuff)
                        {
                            AddBuff(sic.id, sic.num);
                        }
                    }
                }
            }
        }
        // Skills are read after equipment. GetBattleBuffCommon writes straight into the
        // dictionary, so a skill buff with the same id replaces one added by equipment.
        foreach (var skillInstance in actorStat.skills)
        {
            if (skillInstance != null && !string.IsNullOrEmpty(skillInstance.id) && DataUtil.TryGetSkillConfig(skillInstance.id, out var sd))
            {
                GetBattleBuffCommon(sd, skillInstance);
            }
        }
    }

    /// <summary>
    /// 特技的 battle buff 注入。buffDic 是 key→BuffInstance 的单一副本：后写覆盖旧的（记一条警告，不抛异常）。
    /// </summary>
    /// <returns>特技配置上没有 I_BuffGet 时返回 false，否则返回 true</returns>
    private bool GetBattleBuffCommon(SkillConfig sd, SkillInstance skillInstance)
    {
        // Skill buffs are inserted directly: unlike the Add methods below, this sends no broadcast
        // and writes no BattleEventLog entry.
        I_BuffGet ibg = sd.GetComponent<I_BuffGet>();
        if (ibg == null) return false;
        var buffInstances = ibg.GetBuffInstances(skillInstance.skillLevel);
        foreach (var bi in buffInstances)
        {
            if (battleBuffDic.ContainsKey(bi.id))
            {
                Debug.LogWarning($"[Battler] buff {bi.id} 重复注入（技能={(skillInstance != null ? skillInstance.id : "?")}）→ 保留后一份，不再抛异常");
            }
            battleBuffDic[bi.id] = bi;
        }
        return true;
    }

    internal void UpdateSpriteForIndex(int index)
    {
        // Only enemies swap sprites by index here. An index outside battleArr is ignored; for
        // example, with 3 sprites, index 3 does nothing.
        if (battlerTeam == BattlerTeam.Enemy)
        {
            if (battleArr == null || index < 0 || index >= battleArr.Length) return;
            spriteRenderer.sprite = battleArr[index];
        }
    }

    internal void UpdateSprite()
    {

        // Picks the sprite from HP and riding state. Alive on foot shows battleArr[0], alive in a
        // tank hides the body so TankInstance shows alone, and dead shows the dead sprite from
        // actorConfig.
        if (GetHp() > 0)
        {
            if (tankStat == null)
            {
                spriteRenderer.enabled = true;
                spriteRenderer.sprite = battleArr[0];
            }
            else
            {
                spriteRenderer.enabled = false;
            }
        }
        else
        {
            spriteRenderer.enabled = true;
            spriteRenderer.sprite = actorConfig.deadSpriteBattle;
        }
    }


    //===================================0.敌人初始化相关函数===================================
    internal void InitForEnemy(bool isSummon = false)
    {
        //id可能需要初始化
        battlerName = StringUtil.GetNameById(id);
        // Sets up an enemy from its config: sprite, scale, stats, colliders, anchors, fire point
        // and starting buffs. A missing config hides the object and returns early, so none of the
        // later fields are set.
        enemyConfig = DataUtil.GetEnemyConfigForBattle(id);

        //该 id 没有配置：隐藏这只怪并记一句带怪名的日志，避免后续协程空引用
        if (enemyConfig == null)
        {
            Debug.LogError($"[Battler] 敌人 {id} 完全没有配置（资源未加载？）→ 这只怪隐藏，不让协程死在这里");
            gameObject.SetActive(false);
            return;
        }

        //初始化属性
        battleArr = enemyConfig.spriteArr;
        // The scale comes from the config prefab, so collider sizes copied below match the scaled
        // art.
        this.transform.localScale = enemyConfig.transform.localScale;
        if (battleArr != null && battleArr.Length > 0)
        {
            var sr = this.GetComponent<SpriteRenderer>();
            if (sr != null) sr.sprite = battleArr[0];
        }

        //初始化属性
        enemyHpMax = enemyConfig.hpMax;
        // HP starts at the raw config hpMax, without the star or power factors that GetEnemyHpMax
        // applies.
        enemyHp = enemyHpMax;
        speed = enemyConfig.speed;
        shield = enemyConfig.shiled;

        // A new dictionary is made, so this unit does not keep buffs that were held before.
        battleBuffDic = new Dictionary<string, BuffInstance>();

        zhoumuNum = SaveManager.GetSavePlayer().gameZhoumu;

        //赋值碰撞盒
        var boxCollider2D = enemyConfig.GetComponent<BoxCollider2D>();
        if (boxCollider2D != null)
        {
            var boxCollider = this.gameObject.AddComponent<BoxCollider2D>();//添加组件
            boxCollider.size = boxCollider2D.size;
            boxCollider.offset = boxCollider2D.offset;
        }
        var polygonCollider2D = enemyConfig.GetComponent<PolygonCollider2D>();
        if (polygonCollider2D != null)
        {
            var pc = this.gameObject.AddComponent<PolygonCollider2D>();//添加组件
            pc.points = polygonCollider2D.points;
            pc.offset = polygonCollider2D.offset;
        }

        // 安全兜底：配置里若没有碰撞盒，退回一个按贴图大小自适应的盒子，保证一定能选中
        if (GetComponent<Collider2D>() == null)
        {
            // Fallback box: 90% of the first sprite's bounds, at least 0.5 per side, lifted by
            // half its height so it sits on the feet. A 2×1 sprite gives 1.8×0.9 with offset y
            // 0.45; with no sprite, 0.9×0.9 gives 0.81×0.81.
            var spForSize = (battleArr != null && battleArr.Length > 0) ? battleArr[0] : null;
            Vector2 spSize = spForSize != null ? (Vector2)spForSize.bounds.size : new Vector2(0.9f, 0.9f);
            var bcf = this.gameObject.AddComponent<BoxCollider2D>();
            bcf.size = new Vector2(Mathf.Max(0.5f, spSize.x * 0.9f), Mathf.Max(0.5f, spSize.y * 0.9f));
            bcf.offset = new Vector2(0f, bcf.size.y * 0.5f);
        }

        var centerpos = enemyConfig.transform.Find("centerpos");
        // The centerpos child's world position on the prefab is added to this unit's position, so
        // the prefab's own placement acts as an offset.
        this.centerPos = centerpos != null ? centerpos.position + this.transform.position : this.transform.position + new Vector3(0, 0.36f, 0);

        // Summons drop their existing children before the fire point is added, so the loop cannot
        // catch the new firepos.
        if (isSummon)
        {
            foreach (Transform t in this.transform)
            {
                t.gameObject.SetActive(false);
                Destroy(t.gameObject);
            }
        }

        var firepos = enemyConfig.transform.Find("firepos");
        if (firepos != null)
        {
            var tempGameobj = Instantiate(firepos.gameObject);
            tempGameobj.transform.SetParent(this.transform);
            tempGameobj.transform.localPosition = Vector3.zero;
            tempGameobj.name = "firepos";
        }
        else
        {
            // 配置里没填开火原点：给一个默认开火点 + 默认武器位
            var fp = new GameObject("firepos");
            fp.transform.SetParent(this.transform, false);
            fp.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            var w = new GameObject("1");
            w.transform.SetParent(fp.transform, false);
            w.transform.localPosition = Vector3.zero;
        }

        this.startPos = this.transform.position;
        spriteRenderer = this.GetComponent<SpriteRenderer>();


        // Enemy start buffs use the turn-count overload of AddBuff with num as the turn count.
        // They are applied last, once HP is set, because AddBuff refuses dead units.
        if (enemyConfig.startBuff != null && enemyConfig.startBuff.Count > 0)
        {
            foreach (var sic in enemyConfig.startBuff)
            {
                AddBuff(sic.id, sic.num);
            }
        }
    }



    //===================================战中相关函数===================================
    internal int GetBuffRemarkValue(string buffid)
    {
        // Returns 0 when the buff is absent, null, or has a remark that is not a number.
        if (battleBuffDic.TryGetValue(buffid, out var bi))
        {
            if (bi == null) return 0;
            return ParseRemark(bi, buffid);
        }
        return 0;
    }

    /// <summary>解析 remark → int；解析不了就记日志、按 0 算</summary>
    private static int ParseRemark(BuffInstance bi, string buffid)
    {
        if (bi.remark == null) return 0;
        // The remark is trimmed first, so " 12 " parses as 12 and "12a" logs a warning and gives
        // 0.
        if (int.TryParse(bi.remark.Trim(), out var value)) return value;
        Debug.LogWarning($"[Battler] buff {buffid} 的 remark 不是数字（\"{bi.remark}\"）→ 按 0 处理");
        return 0;
    }

    internal int[] GetBuffRemarkValueArr(string buffid)
    {
        // key 不存在或 remark 为空时返回空数组
        if (!battleBuffDic.TryGetValue(buffid, out var bi) || bi == null || bi.remark == null) return System.Array.Empty<int>();
        // Splits the remark on "-": "3-5-7" gives [3,5,7] and "3-x" gives [3,0]. A leading minus
        // is read as a separator, so "-3" gives [0,3].
        var strs = bi.remark.Split("-");
        var arr = new int[strs.Length];
        for (int i = 0; i < strs.Length; i++)
        {
            if (!int.TryParse(strs[i], out arr[i]))
            {
                Debug.LogWarning($"[Battler] buff {buffid} 的 remark 段 \"{strs[i]}\" 不是数字 → 该项按 0 处理");
                arr[i] = 0;
            }
        }
        return arr;
    }

    internal int GetHp()
    {
        // Actors report actorStat.hp, even while riding; the tank's armour is read through GetSp
        // or GetExternalHp.
        if (actorStat != null) return actorStat.hp;
        else return enemyHp;
    }

    //----------------------------------- 状态相关函数 -----------------------------------
    internal void RemoveBuff(string key)
    {
        // The change is broadcast before the entry is removed, passing the key as the id, so
        // listeners still receive its last turn count, intensity and animation id.
        if (battleBuffDic.ContainsKey(key))
        {
            NotifyBuffChanged(battleBuffDic[key], remove: true, idOverride: key);
            battleBuffDic.Remove(key);
        }
    }

    private void NotifyBuffChanged(BuffInstance bi, bool remove = false, string idOverride = null)
    {
        try
        {
            // An explicit id override wins over bi.id. With neither, nothing is sent. Any
            // exception from the broadcast is swallowed, so buff changes never stop a battle
            // routine.
            string bid = !string.IsNullOrEmpty(idOverride) ? idOverride : (bi != null ? bi.id : null);
            if (string.IsNullOrEmpty(bid)) return;
            TeamBattleClient.BroadcastBuff(this, bid, remove, bi != null ? bi.turnLeft : 0, bi != null ? bi.intensity : 0, bi != null ? bi.animId : null, bi != null ? bi.remark : null);
        }
        catch { }
    }

    /// <summary>
    /// Damage-based buff. Intensity is damage times the config rate. On a repeat, the longer
    /// duration is kept and the weaker intensity counts half: existing 10 plus new 6 gives 13, and
    /// existing 4 plus new 10 gives 2 + 10 = 12.
    /// </summary>
    internal BuffInstance AddBuff(string key, int getTurnLeft, int damage)
    {
        if (GetHp() <= 0) return null;

        // Only this overload applies the bingdong and ranshao exclusion; the other add methods
        // skip it.
        if (!CheckBuffCanAdd(key)) return null;


        var bc = PrefabUtil.GetBattleBuff(key);
        int intensity = (int)(damage * bc.damageTransIntensityRate);

        if (battleBuffDic.ContainsKey(key))
        {
            getTurnLeft = Math.Max(getTurnLeft, battleBuffDic[key].turnLeft);//取大的
            battleBuffDic[key].turnLeft = getTurnLeft;
            if (battleBuffDic[key].intensity >= intensity)//保留大的，别的*0.5
            {
                battleBuffDic[key].intensity += (int)(intensity * 0.5F);
            }
            else
            {
                battleBuffDic[key].intensity = (int)(battleBuffDic[key].intensity * 0.5F) + intensity;
            }
            NotifyBuffChanged(battleBuffDic[key]);
            return battleBuffDic[key];
        }
        else
        {
            // First application: a new instance is logged as a Buff event with intensity as its
            // value and then broadcast. Repeats only broadcast.
            var bi = new BuffInstance(bc, getTurnLeft, intensity);
            battleBuffDic.Add(key, bi);
            BattleEventLog.Add(new BattleEvent
            {
                kind = BattleEventKind.Buff,
                turn = BattleManager.GetInstance() != null ? BattleManager.GetInstance().turnNum : 0,
                fromUnit = "",
                toUnit = BattleUnitId.KeyOf(this),
                value = intensity,
                hpAfter = GetHp(),
                note = key,
            });
            NotifyBuffChanged(bi);
            return bi;
        }
    }

    private bool CheckBuffCanAdd(string addBuffId)
    {
        // bingdong and ranshao block each other: while one is present, the other is refused,
        // whichever came first.
        if (addBuffId.Equals("bingdong"))
        {
            var ran = GetBuffNum("ranshao");
            if (ran != null)
            {
                return false;
            }
        }
        else if (addBuffId.Equals("ranshao"))
        {
            var bing = GetBuffNum("bingdong");
            if (bing != null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Unlike AddBuff, repeats add their turns together: 2 turns left plus 3 gives 5, where AddBuff
    /// would keep 3. Intensity is fixed at 1 and is never raised on a repeat.
    /// </summary>
    internal BuffInstance AddBuffSimple(string key, int getTurnLeft)
    {
        if (GetHp() <= 0) return null;

        var bc = PrefabUtil.GetBattleBuff(key);
        int intensity = 1;
        if (battleBuffDic.ContainsKey(key))
        {
            battleBuffDic[key].turnLeft += getTurnLeft;
            NotifyBuffChanged(battleBuffDic[key]);
            return battleBuffDic[key];
        }
        else
        {
            var bi = new BuffInstance(bc, getTurnLeft, intensity);
            battleBuffDic.Add(key, bi);
            BattleEventLog.Add(new BattleEvent
            {
                kind = BattleEventKind.Buff,
                turn = BattleManager.GetInstance() != null ? BattleManager.GetInstance().turnNum : 0,
                fromUnit = "",
                toUnit = BattleUnitId.KeyOf(this),
                value = intensity,
                hpAfter = GetHp(),
                note = key,
            });
            NotifyBuffChanged(bi);
            return bi;
        }
    }

    /// <summary>
    /// Turn-only overload: a repeat keeps the longer duration, so 2 left plus 3 gives 3, and
    /// intensity stays as it was.
    /// </summary>
    internal BuffInstance AddBuff(string key, int getTurnLeft)
    {
        if (GetHp() <= 0) return null;

        var bc = PrefabUtil.GetBattleBuff(key);
        int intensity = 1;
        if (battleBuffDic.ContainsKey(key))
        {
            getTurnLeft = Math.Max(getTurnLeft, battleBuffDic[key].turnLeft);//取大的
            battleBuffDic[key].turnLeft = getTurnLeft;
            NotifyBuffChanged(battleBuffDic[key]);
            return battleBuffDic[key];
        }
        else
        {
            var bi = new BuffInstance(bc, getTurnLeft, intensity);
            battleBuffDic.Add(key, bi);
            BattleEventLog.Add(new BattleEvent
            {
                kind = BattleEventKind.Buff,
                turn = BattleManager.GetInstance() != null ? BattleManager.GetInstance().turnNum : 0,
                fromUnit = "",
                toUnit = BattleUnitId.KeyOf(this),
                value = intensity,
                hpAfter = GetHp(),
                note = key,
            });
            NotifyBuffChanged(bi);
            return bi;
        }
    }

    /// <summary>减少 buff 时长，时长耗尽则移除该 buff</summary>
    internal BuffInstance ReduceBuff(string key, int getTurnLeft)
    {
        // Dead units are skipped. A reduction that brings turnLeft to zero or below removes the
        // buff through RemoveBuff and returns null; for example, 2 left minus 3 removes it.
        if (GetHp() <= 0) return null;

        if (battleBuffDic.ContainsKey(key))
        {
            battleBuffDic[key].turnLeft -= getTurnLeft;
            if (battleBuffDic[key].turnLeft <= 0)
            {
                RemoveBuff(key);
                return null;
            }
            NotifyBuffChanged(battleBuffDic[key]);
            return battleBuffDic[key];
        }
        return null;
    }

    /// <summary>
    /// Stacks intensity and turns additively and keeps both within [0, max] from the config.
    /// Example: intensity 4 with max 5 plus 3 gives 5, and turns 1 plus -3 give 0. A new instance
    /// takes the given values without clamping.
    /// </summary>
    internal BuffInstance AddBuffWithIntensity(string key, int getTurnLeft, int getIntensity)
    {
        if (GetHp() <= 0)
            return null;

        BuffConfig buffConfig = PrefabUtil.GetBattleBuff(key);
        // Returns null when the config is missing, before the dictionary is touched.
        if (buffConfig == null)
        {
            // 没有可执行效果的配置
            Debug.LogWarning($"[Buff] 没有词条/状态配置：{key}（老包？记一次，不加载重）");
            return null;
        }
        if (battleBuffDic.ContainsKey(key))
        {
            battleBuffDic[key].intensity += getIntensity;
            if (battleBuffDic[key].intensity >= buffConfig.maxIntensity)
            {
                battleBuffDic[key].intensity = buffConfig.maxIntensity;
            }
            else if (battleBuffDic[key].intensity < 0)
            {
                battleBuffDic[key].intensity = 0;
            }
            battleBuffDic[key].turnLeft += getTurnLeft;
            if (battleBuffDic[key].turnLeft >= buffConfig.maxTurnLeft)
            {
                battleBuffDic[key].turnLeft = buffConfig.maxTurnLeft;
            }
            else if (battleBuffDic[key].turnLeft < 0)
            {
                battleBuffDic[key].turnLeft = 0;
            }
            NotifyBuffChanged(battleBuffDic[key]);
            return battleBuffDic[key];
        }
        else
        {
            BuffInstance bi = new BuffInstance(buffConfig, getTurnLeft, getIntensity);
            battleBuffDic.Add(key, bi);
            BattleEventLog.Add(new BattleEvent
            {
                kind = BattleEventKind.Buff,
                turn = BattleManager.GetInstance() != null ? BattleManager.GetInstance().turnNum : 0,
                fromUnit = "",
                toUnit = BattleUnitId.KeyOf(this),
                value = getIntensity,
                hpAfter = GetHp(),
                note = key,
            });
            NotifyBuffChanged(bi);
            return bi;
        }
    }

    /// <summary>
    /// 按 id 取 buff，没有则返回 null
    /// </summary>
    internal BuffInstance GetBuff(string id)
    {
        // Same lookup as GetBuffNum: returns null when the id is absent.
        BuffInstance bi = null;
        if (battleBuffDic.ContainsKey(id))
        {
            bi = battleBuffDic[id];
        }
        return bi;
    }

    internal void PlaySE(AudioClip audioClip)
    {
        // Skips a null clip and inactive objects; PlayOneShot needs an AudioSource on this object.
        if (audioClip == null) return;
        if (this.gameObject == null || !this.gameObject.activeInHierarchy) return;
        this.GetComponent<AudioSource>().PlayOneShot(audioClip);
    }

    internal void StopSE()
    {
        if (this.gameObject == null || !this.gameObject.activeInHierarchy) return;
        this.GetComponent<AudioSource>().Stop();
    }

    //----------------------------------- 属性相关函数 -----------------------------------
    /// <summary>
    /// 战斗里，减少对象的属性信息（目前只有hp,后续也会有其他属性）
    /// </summary>
    /// <param name="damage"></param>
    /// <returns></returns>
    internal (int, int) TakeDamage(int damage, Battler atker)
    {
        // Returns the remaining HP or armour together with the overflow. The attacker's damage
        // tally always grows by the full damage. On foot, HP is clamped at 0; enemy HP is not
        // clamped and can go below zero.
        if (actorStat != null)
        {
            if (tankStat != null)
            {
                // Overflow is damage minus armour, and it is negative when the armour holds: 100
                // armour hit for 30 gives -70.
                int usedAmmoSp = damage - tankStat.sp;
                // 被冲撞中的单位额外承受等量伤害
                if (GetBuffNum(BuffID.chongzhuang) != null)
                {
                    if (usedAmmoSp == 0)
                    {
                        usedAmmoSp = damage;
                    }
                    else
                    {
                        usedAmmoSp += damage;
                    }
                }
                // Armour is lowered after the overflow is measured, then clamped at 0. Only a
                // positive overflow reaches the rider, scaled by OverflowToActorRate: at a rate of
                // 0.5, an overflow of 20 costs the rider 10 HP.
                tankStat.sp -= damage;
                // 对敌伤害统计
                if (atker != null) atker.causeDamageThisBigTurn += damage;
                if (tankStat.sp < 0) tankStat.sp = 0;
                // 战车 HP（装甲）= tankStat.sp。战车装甲击穿后的溢伤按比例作用在骑车的角色 HP 上
                if (usedAmmoSp > 0 && BattleTuning.OverflowToActorRate > 0f)
                {
                    int actorHpLose = (int)(usedAmmoSp * BattleTuning.OverflowToActorRate);
                    if (actorHpLose > 0)
                    {
                        actorStat.hp -= actorHpLose;
                        if (actorStat.hp < 0) actorStat.hp = 0;
                        hpLoseThisBigTurn += actorHpLose;
                    }
                }
                // For tanks, hpLoseThisBigTurn only counts the share that reached the rider, not
                // the armour lost.
                return (tankStat.sp, usedAmmoSp);
            }
            else
            {
                actorStat.hp -= damage;
                if (atker != null) atker.causeDamageThisBigTurn += damage;   // 对敌伤害统计
                hpLoseThisBigTurn += damage;
                if (actorStat.hp < 0) actorStat.hp = 0;
                return (actorStat.hp, 0);
            }
        }
        else
        {
            hpLoseThisBigTurn += damage;
            enemyHp -= damage;
            if (atker != null) atker.causeDamageThisBigTurn += damage;   // 对敌伤害统计
            return (enemyHp, 0);
        }
    }

    internal int GetSp()
    {
        // 0 whenever the unit is on foot.
        if (tankStat != null) return tankStat.sp;
        return 0;
    }

    //----------------------------------- 指令相关函数 -----------------------------------
    internal (List<BattleCommand>, int) GetBattleCommandPageSkill(int pageNum, int pageCount)
    {
        // Skill menu: Auto, Relation and Repair skills are left out. Example: 10 skills, page 1, 4
        // per page gives items 4 to 7 and 3 pages in total. A page past the end returns an empty
        // list.
        var list = actorStat.skills.Where(s => s.type != SkillType.Auto && s.type != SkillType.Relation && s.type != SkillType.Repair).ToList();
        int start = pageNum * pageCount;
        int end = Mathf.Min(list.Count, (pageNum + 1) * pageCount);
        var ret = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            var bc = BattleCommand.NewForSkill(this, list[i]);
            ret.Add(bc);
        }
        int totalPageNum = (int)Math.Ceiling(list.Count * 1.0f / pageCount);
        return (ret, totalPageNum);
    }

    internal (List<BattleCommand>, int) GetBattleCommandPageAtk(int pageNum, int pageCount)
    {
        var atkList = new List<BattleCommand>();
        List<BattleCommand> retList;
        int totalPage;

        // On foot, each filled hand slot 0 to 2 becomes a weapon command. With none filled, a
        // single bare-hand command is returned as one page, whatever page was asked for.
        if (tankStat == null)
        {
            //处理人类身体的装备部分的攻击（步兵）
            for (int i = 0; i < 3; i++)
            {
                var itemInstance = actorStat.equiped[i];
                if (itemInstance != null)
                {
                    BattleCommand bc = BattleCommand.NewForHumanWeapon(this, itemInstance);
                    atkList.Add(bc);
                }
            }
            // 没装武器也要给个徒手攻击的选项
            if (atkList.Count == 0)
            {
                atkList.Add(BattleCommand.NewForHumanWeapon(this, null)); // 徒手
                return (atkList, 1);
            }
        }
        else
        {
            //处理坦克身上部分的攻击（自身武器）
            for (int i = 0; i < 5; i++)
            {
                var itemInstance = tankStat.holes[i];
                if (itemInstance != null)
                {
                    var bc = BattleCommand.NewForTankWeapon(this, itemInstance, i);
                    atkList.Add(bc);
                }
            }
            //处理坦克身上部分的攻击（电脑攻击）
            for (int i = 0; i < 2; i++)
            {
                var itemInstance = tankStat.computer[i];
                if (itemInstance != null && DataUtil.TryGetItemData(itemInstance.id, out var itemData) && !string.IsNullOrEmpty(itemData.computerAffixId))
                {
                    var bc = BattleCommand.NewForTankComputer(this, itemInstance, itemData);
                    atkList.Add(bc);
                }
            }
        }

        //根据atkList截断列表返回
        int start = pageNum * pageCount;
        int end = Mathf.Min(atkList.Count, (pageNum + 1) * pageCount);
        retList = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            retList.Add(atkList[i]);
        }

        totalPage = (int)Math.Ceiling(atkList.Count * 1.0f / pageCount);

        return (retList, totalPage);
    }

    internal (List<BattleCommand>, int) GetBattleCommandPageTankWeapon(int pageNum, int pageCount)
    {
        // Returns an empty page with 0 pages when the unit is not riding, instead of reading the
        // tank.
        if (tankStat == null) {
            // 自己没上车 → 返回空指令页
            Debug.LogWarning($"[Battler] {name} 未乘坐战车，取不到战车武器（多因主机已把他下车）→ 返回空指令页");
            return (new List<BattleCommand>(), 0);
        }
        var atkList = new List<BattleCommand>();
        List<BattleCommand> retList;
        int totalPage;

        //处理坦克身上部分的攻击（自身武器）
        for (int i = 0; i < 5; i++)
        {
            var itemInstance = tankStat.holes[i];
            if (itemInstance != null)
            {
                var bc = BattleCommand.NewForTankWeapon(this, itemInstance, i);
                atkList.Add(bc);
            }
        }

        //根据atkList截断列表返回
        int start = pageNum * pageCount;
        int end = Mathf.Min(atkList.Count, (pageNum + 1) * pageCount);
        retList = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            retList.Add(atkList[i]);
        }

        totalPage = (int)Math.Ceiling(atkList.Count * 1.0f / pageCount);

        return (retList, totalPage);
    }

    internal (List<BattleCommand>, int) GetBattleCommandPageOthers(int pageIndex, int pageCount)
    {
        // Always returns the two fixed commands, defend and cover, as a single page; the page
        // arguments are ignored.
        var retList = new List<BattleCommand>();

        //防御
        var bcFangyu = BattleCommand.NewForFangyu(this);
        retList.Add(bcFangyu);

        //掩护
        var bcYanhu = BattleCommand.NewForYanhu(this);
        retList.Add(bcYanhu);

        return (retList, 1);
    }

    internal (List<BattleCommand>, int) GetBattleCommandPageAmmo(int pageNum, int pageCount)
    {
        // Lists the tank's ammo in stored order, paged like the other menus; on foot it returns an
        // empty page.
        if (tankStat == null) {
            // 自己没上车 → 返回空指令页
            Debug.LogWarning($"[Battler] {name} 未乘坐战车，取不到炮弹（多因主机已把他下车）→ 返回空指令页");
            return (new List<BattleCommand>(), 0);
        }
        var count = tankStat.ammos.Count;

        int start = pageNum * pageCount;
        int end = Mathf.Min(count, (pageNum + 1) * pageCount);

        var ret = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            var itemInstance = tankStat.ammos[i];
            var bc = BattleCommand.NewForAmmo(this, itemInstance);
            ret.Add(bc);
        }

        int totalPageNum = (int)Math.Ceiling(count * 1.0f / pageCount);

        return (ret, totalPageNum);
    }

    internal (List<BattleCommand>, int) GetBattleCommandPageItem(int pageNum, int pageCount)
    {
        // 远程单位（队友 / PVP 对手）的道具是它主人存档里的
        var allItems = (remoteSpOwner ?? SaveManager.GetSavePlayer()).items.Where(item => item.canUseInBattle
            && DataUtil.IsHumanBattleUseItem(item.itemType)).ToList();

        var count = allItems.Count;

        int start = pageNum * pageCount;
        int end = Mathf.Min(count, (pageNum + 1) * pageCount);

        var ret = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            var itemInstance = allItems[i];
            var bc = BattleCommand.NewForHumanItem(this, itemInstance);
            ret.Add(bc);
        }

        int totalPageNum = (int)Math.Ceiling(count * 1.0f / pageCount);

        return (ret, totalPageNum);
    }

    /// <summary>
    /// 取「用户战斗物品」页（itemType = HumanBattle），开战后直接从这里选。
    /// </summary>
    internal (List<BattleCommand>, int) GetBattleCommandPageBattleItem(int pageNum, int pageCount)
    {
        // Lists only items of type HumanBattle from the local save, paged the same way.
        var allItems = SaveManager.GetSavePlayer().items
            .Where(item => item.canUseInBattle && item.itemType == ItemType.HumanBattle).ToList();

        var count = allItems.Count;

        int start = pageNum * pageCount;
        int end = Mathf.Min(count, (pageNum + 1) * pageCount);

        var ret = new List<BattleCommand>();
        for (int i = start; i < end; i++)
        {
            var itemInstance = allItems[i];
            var bc = BattleCommand.NewForHumanItem(this, itemInstance);
            ret.Add(bc);
        }

        int totalPageNum = (int)Math.Ceiling(count * 1.0f / pageCount);

        return (ret, totalPageNum);
    }
    internal void RandomSpeed()
    {
        // Rolls the turn speed within ±20% of the base and truncates it: a base of 100 yields an
        // int from 80 up to below 120. Enemies get their base from enemyConfig.GetSpeed.
        if (actorStat != null) // 角色（含 PVP 对手）按角色属性
        {
            speed = this.actorStat.GetSpeed();
            speed = (int)UnityEngine.Random.Range(speed * 0.8f, speed * 1.2f);
        }
        else
        {
            speed = this.enemyConfig.GetSpeed(this);
            speed = (int)UnityEngine.Random.Range(speed * 0.8f, speed * 1.2f);
        }
    }

    /// <summary>
    /// 单位在演出途中已被销毁/失活 → 不再跑协程，而是把 onfinish 立刻调用一次，让链路继续结算、推进下一回合。
    /// </summary>
    /// <returns>true = 单位已失活（演出跳过，收尾已代为调用）；false = 单位仍可跑演出。</returns>
    private bool SkipRoutineIfInactive(UnityEngine.Events.UnityAction onfinish, string what)
    {
        // The this != null test uses Unity's destroyed-object check. When the unit is gone,
        // onfinish runs immediately and any exception it throws is logged, so the caller's chain
        // still moves on.
        if (this != null && this.gameObject != null && this.gameObject.activeInHierarchy) return false;
        Debug.LogWarning($"[Battle] 单位已失活/已销毁 → 跳过演出「{what}」并把收尾回调走完（否则整条链断、回合永不结算）" + (this != null ? " name=" + this.name : ""));
        try { onfinish?.Invoke(); }
        catch (Exception e) { Debug.LogWarning($"[Battle] 跳过演出后的回调抛异常（已忽略）：{e.Message}"); }
        return true;
    }

    internal void Flash(Material[] matArr, UnityAction onfinish)
    {
        if (SkipRoutineIfInactive(onfinish, "受击闪白")) return;
        StartCoroutine(FlashCoroutine(matArr, onfinish));
    }

    private IEnumerator FlashCoroutine(Material[] matArr, UnityAction onfinish)
    {
        // Swaps to matArr[1] for 0.1 s and back to matArr[0]; the array needs at least two
        // entries.
        var spriteRenderer = this.gameObject.GetComponent<SpriteRenderer>();
        spriteRenderer.material = matArr[1];
        yield return new WaitForSeconds(0.1f);
        spriteRenderer.material = matArr[0];

        onfinish();
    }

    internal void Offset(Vector3 offset)
    {
        // 脚本已被销毁时直接返回
        if (this == null) return;
        // Position is startPos plus the offset, so repeated calls do not add up.
        this.transform.position = startPos + offset;
    }

    internal void OffsetAnim(UnityAction onfinish, Vector3 offset)
    {
        if (SkipRoutineIfInactive(onfinish, "位移演出")) return;
        StartCoroutine(OffsetAnimCoroutine(onfinish, offset));
    }

    private IEnumerator OffsetAnimCoroutine(UnityAction onfinish, Vector3 offset)
    {
        // Unlike Offset, this shifts from the current position and returns there after 0.2 s, then
        // calls onfinish.
        var startpos = this.transform.position;
        var realv = startpos + offset;
        this.transform.position = realv;
        yield return new WaitForSeconds(0.2f);
        this.transform.position = startpos;
        onfinish();
    }

    /// <summary>
    /// 计算使用武器的攻击力
    /// </summary>
    /// <param name="itemData"></param>
    /// <param name="itemInstance"></param>
    /// <returns></returns>
    internal int GetAtkByHumanWeapon(ItemData itemData, ItemInstance itemInstance)
    {
        // A null itemData means bare hands, which use strength. Non-actor units always return 0
        // here.
        if (actorStat != null)
        {
            if (itemData == null) return actorStat.GetStrength();
            else return actorStat.GetAtkByItem(itemData, itemInstance);
        }
        return 0;

    }

    //----------------------------------- 战斗行动相关函数 -----------------------------------

    //上下车参数
    internal void OnChangeUpdown(UnityAction onfinish)
    {
        // Toggles riding. In team battles, UpdownToHost may take over and call onfinish itself, so
        // this method returns early. Otherwise it updates the state locally, plays the sound,
        // broadcasts and calls onfinish.
        if (this.tankStat != null)
        {
            //下车
            if (TeamBattleRemote.UpdownToHost(this, onfinish)) return;
            // Getting off hides TankInstance instead of destroying it, so getting back on can show
            // it again.
            this.tankStat = null;
            var tankinstance = this.transform == null ? null : this.transform.Find("TankInstance");
            if (tankinstance != null) tankinstance.gameObject.SetActive(false);
            UpdateSprite();
            AudioSEManager.GetInstance().OnUpdownTank();
            TeamBattleClient.BroadcastUpdown(this);
            onfinish();
        }
        else
        {
            //上车
            if (string.IsNullOrEmpty(this.actorStat.tankId))
            {
                // onfinish only runs after the player closes the message panel, so the turn waits
                // for that.
                BattleMsgPanel.GetInstance().Open("附近没有战车", true, () => { BattleMsgPanel.GetInstance().Close(); onfinish(); }, true);
            }
            else
            {
                // Checks the tank in the owner's save, so a remote unit mounts its own tank.
                var tankStat = (remoteSpOwner ?? SaveManager.GetSavePlayer()).GetTankStatById(actorStat.tankId);
                if (tankStat.tankSituation == TankEquipSituation.Broken)
                {
                    BattleMsgPanel.GetInstance().Open("附近没有可乘坐的战车", true, () => { BattleMsgPanel.GetInstance().Close(); onfinish(); }, true);
                }
                else
                {
                    if (TeamBattleRemote.UpdownToHost(this, onfinish)) return;
                    // 没有 TankInstance 载体时只改状态不改外观
                    var tankinstance = transform == null ? null : transform.Find("TankInstance");
                    if (tankinstance == null) Debug.LogWarning("[Battler] " + name + " 身上没有 TankInstance 载体，上车只改状态不改外观");
                    else tankinstance.gameObject.SetActive(true);
                    this.tankStat = tankStat;
                    UpdateSprite();
                    AudioSEManager.GetInstance().OnUpdownTank();
                    TeamBattleClient.BroadcastUpdown(this);
                    onfinish();
                }
            }
        }
    }

    //攻击相关参数

    internal void HandlePlayerEmpty(BattleCommand bc, UnityAction onfinish)
    {
        if (SkipRoutineIfInactive(onfinish, "空手攻击")) return;
        StartCoroutine(HandlePlayerEmptyCoroutine(bc, () => { onfinish(); }));
    }

    private IEnumerator HandlePlayerEmptyCoroutine(BattleCommand bc, UnityAction onfinish)
    {
        // Bare-hand attack: the user steps 0.2 left in pose 1 for 0.2 s, the target flashes white
        // for 0.1 s, and the user returns. Normal damage is then applied, and onfinish is passed
        // on to HandleDamageCommon.
        var target = bc.targets[0];

        var spriteRenderer = bc.user.gameObject.GetComponent<SpriteRenderer>();
        var sprites = bc.user.battleArr;

        var startpos = this.transform.position;
        var realv = startpos + new Vector3(-0.2f, 0, 0);
        bc.user.transform.position = realv;
        spriteRenderer.sprite = sprites[1];

        yield return new WaitForSeconds(0.2f);


        target.gameObject.GetComponent<SpriteRenderer>().material = BattleManager.GetInstance().whiteMatArr[1];
        yield return new WaitForSeconds(0.1f);
        target.gameObject.GetComponent<SpriteRenderer>().material = BattleManager.GetInstance().whiteMatArr[0];



        bc.user.transform.position = startpos;
        spriteRenderer.sprite = sprites[0];
        var damageInput = new DamageInput(bc, target, DamageType.Normal);


        ActionUtil.HandleDamageCommon(bc.user, target, null, true, damageInput, () => { onfinish(); });
    }


    internal void HandlePlayerNearAtk(BattleCommand bc, AudioClip defAC, UnityAction onfinish)
    {
        if (SkipRoutineIfInactive(onfinish, "近身攻击")) return;
        StartCoroutine(HandlePlayerNearAtkoroutine(bc, defAC, () => { onfinish(); }));
    }

    private IEnumerator HandlePlayerNearAtkoroutine(BattleCommand bc, AudioClip defAC, UnityAction onfinish)
    {
        // 近身命令的目标为空时，跳过本段演出并直接收尾
        var firstTarget = bc != null && bc.targets != null && bc.targets.Count > 0 ? bc.targets[0] : null;
        if (firstTarget == null) { Debug.LogWarning("[Battle] 近身攻击没有目标（目标表为空）→ 跳过演出并直接收尾（原行为=这里越界抛异常、整条指令卡 8 秒被令牌兜底硬推）bc=" + (bc != null ? bc.originId : "(null)")); onfinish?.Invoke(); yield break; }

        var spriteRenderer = bc.user.gameObject.GetComponent<SpriteRenderer>();
        var sprites = bc.user.battleArr;

        var startpos = this.transform.position;
        var realv = startpos + new Vector3(-0.2f, 0, 0);

        //SE
        var weaponConfig = ActionUtil.PlayerHoldWeaponNearAtk(bc.itemInstance.id, bc.user);
        var holdWeapon = bc.user.transform.Find("holdWeapon").gameObject;
        SpriteRenderer weaponSprite = holdWeapon.GetComponent<SpriteRenderer>();


        //这里直接监听动画事件
        ActionUtil.HandleNearAtkDamageInputList = new List<(Battler, DamageInput)>();
        ActionUtil.HandleNearAtk(bc.originTimes, bc, defAC, spriteRenderer, sprites, weaponSprite, weaponConfig, holdWeapon, startpos, realv, firstTarget, () =>
        {
            ActionUtil.HandleNearAtkDamage(() =>
            {
                onfinish();
            }, 0);//处理伤害信息
        });

        // Ends the coroutine; the attack sequence itself is driven by the callbacks.
        yield return new WaitForFixedUpdate();
    }


    /// <summary>
    /// 距离选择跟随选择光标（战斗时的感应逻辑）
    /// </summary>
    /// <param name="collision"></param>
    private void OnTriggerEnter2D(Collider2D collision)
    {
        // Only colliders on layer 19 set the flag, but leaving any collider clears it.
        if (collision.gameObject.layer == 19) // ⭐只允许输入19层的物体
        {
            isRangeSelect = true;
        }
    }

    private void OnTriggerExit2D(Collider2D collision)
    {
        isRangeSelect = false;
    }





    //----------------------------------- 换图刷新 -----------------------------------
    internal void ChangeSprite(int index)
    {
        // Like SetBattlePosture, it does not check the index, so index must lie within battleArr.
        spriteRenderer.sprite = battleArr[index];
    }




    //----------------------------------- 各种数值相关函数 -----------------------------------
    internal Vector3 GetDefAnimPos(bool isFeet)
    {
        if (isFeet)
        {
            // Feet means the transform position; otherwise centerPos, set at init.
            return this.transform.position;
        }
        else
        {
            return this.centerPos;
        }
    }

    internal BuffInstance GetBuffNum(string key)
    {
        if (battleBuffDic.ContainsKey(key))
        {
            return battleBuffDic[key];
        }
        return null;
    }

    internal void OnTirggerBuff(BuffInstance bi, UnityAction onfinish)
    {
        // After a 0.2 s wait, one turn is used up. At zero the buff is removed and its effect
        // child, named by animId, is destroyed. Otherwise intensity drops by a fifth, truncated:
        // 10 gives 8 and 3 gives 2. onfinish runs in both cases.
        BattleManager.GetInstance().WaitCommon(0.2F, () =>
        {
            bi.turnLeft--;
            if (bi.turnLeft <= 0)
            {
                RemoveBuff(bi.id);
                if (!string.IsNullOrEmpty(bi.animId))
                {
                    Component buffAnim = this.gameObject.transform.Find(bi.animId);
                    buffAnim.gameObject.SetActive(false);
                    Destroy(buffAnim.gameObject);
                }
            }
            else
            {
                bi.intensity = (int)(bi.intensity * 0.8f);
                NotifyBuffChanged(bi);
            }
            onfinish();
        });
    }

    /// <summary>
    /// 处理再动词条相关逻辑
    /// </summary>
    /// <returns></returns>
    internal BattleCommand GetLastAtkBattleCommand()
    {
        // Returns the recorded last attack for this actor with its user rebound to this unit.
        // Human attacks always repeat, tank weapons need ammo left and an unbroken part, and
        // computers need an unbroken part.
        var bc = BattleManager.GetLastAtkBC(actorStat.id);
        if (bc != null)//是否存在上回合的攻击信息
        {
            //可能情况：步兵/坦克武器remain > 0 / 坦克电脑武器未损坏
            bc.user = this;
            if (bc.originType == BattleCommanType.Human)
            {
                return bc;
            }
            else if (bc.originType == BattleCommanType.TankWeapon && bc.itemInstance.ammoNum != 0 && bc.itemInstance.tankSituation != TankEquipSituation.Broken)
            {
                return bc;
            }
            else if (bc.originType == BattleCommanType.TankComputer && bc.itemInstance.tankSituation != TankEquipSituation.Broken)
            {
                return bc;
            }
        }
        return null;
    }
    internal void RecordLastAtkBC(BattleCommand battleCommand)
    {
        //可能转化为这三种类型
        if (battleCommand.originType == BattleCommanType.Human)
        {
            BattleManager.RecordLastAtkBC(battleCommand.user.actorStat.id, battleCommand);
        }
        else if (battleCommand.originType == BattleCommanType.TankWeapon)
        {
            // 车炮攻击：剩余弹药 != 0 且武器没坏时可再动
            if (battleCommand.itemInstance.ammoNum != 0 && battleCommand.itemInstance.tankSituation != TankEquipSituation.Broken)
            {
                BattleManager.RecordLastAtkBC(battleCommand.user.actorStat.id, battleCommand);
            }
            else BattleManager.RecordLastAtkBC(battleCommand.user.actorStat.id, null);
        }
        else if (battleCommand.originType == BattleCommanType.TankComputer)
        {
            if (battleCommand.itemInstance.tankSituation != TankEquipSituation.Broken)
            {
                BattleManager.RecordLastAtkBC(battleCommand.user.actorStat.id, battleCommand);
            }
            else BattleManager.RecordLastAtkBC(battleCommand.user.actorStat.id, null);
        }
    }



    internal int GetDef()
    {
        // Riding actors use the chassis defence. Enemies scale the config def by the legend factor
        // only, without the playthrough factor, and then apply legend_tiegu.
        if (actorStat != null)
        {
            if (tankStat != null)
            {
                return tankStat.GetDipanDef();
            }
            else
            {
                return actorStat.GetDef();
            }
        }
        else
        {
            var def = enemyConfig.def;
            def = (int)(GetEnmeyDataPower(PropertyType.DEF, true) * def);
            def = BuffUtil.legend_tiegu(this, def);
            return def;
        }
    }

    internal int GetHit()
    {
        if (actorStat != null)
        {
            // Riding adds the tank level to the tank's hit; on foot it is the battle level.
            if (tankStat != null)
            {
                return actorStat.GetTankLevel() + tankStat.GetHit();
            }
            else
            {
                return actorStat.GetBattleLevel();
            }
        }
        else return enemyConfig.hit;
    }

    internal int GetMiss()
    {
        if (actorStat != null)
        {
            if (tankStat != null)
            {
                // Integer halving: tank level 10 with tank miss 5 gives 7, and battle level 9 on
                // foot gives 4.
                return (actorStat.GetTankLevel() + tankStat.GetMiss()) / 2;
            }
            else
            {
                return actorStat.GetBattleLevel() / 2;
            }
        }
        else return enemyConfig.miss;
    }

    internal int GetRes(DamageType type)//type本身没必要存在，不过过渡代码，不用改
    {
        if (actorStat != null)
        {
            if (tankStat != null)
                // 载具装甲对其保护的弹种统一返回 256，否则为 0
                return OriginalTankShield.Protects(tankStat, type) ? 256 : 0;
            else
                return actorStat.GetRes(DataUtil.GetAttackTypeByDamageType(type));
        }
        else return enemyConfig.GetRes(type);
    }

    internal int GetShield()
    {
        // Only player-team units on foot have a shield: the def of the item in armour slot 4, or 0
        // when that slot or its data is missing. Other teams return the shield field.
        if (this.battlerTeam == BattlerTeam.Player)
        {
            //上车时不使用护盾
            if (tankStat != null)
            {
                return 0;
            }
            else
            {
                //没上车使用防具盾值
                //有护盾，先打盾
                if (actorStat.equiped == null || actorStat.equiped.Length <= 4) return 0;
                if (actorStat.equiped[4] != null)
                {
                    if (DataUtil.TryGetItemData(actorStat.equiped[4].id, out var itemData))
                    {
                        return itemData.def;
                    }
                    else return 0;
                }
                else
                {
                    return 0;//没护盾直接打人
                }
            }
        }
        else
        {
            return this.shield;
        }
    }

    internal void OnShieldBroken()
    {
        if (this.battlerTeam == BattlerTeam.Player)
        {
            // 防具位为空时跳过，避免空引用打断伤害协程
            if (actorStat == null || actorStat.equiped == null || actorStat.equiped.Length <= 4 || actorStat.equiped[4] == null) {
                Debug.LogWarning($"[Battler] {base.name} 破盾时防具位为空 → 跳过（不抛，避免杀死亡/伤害协程链）");
                return;
            }
            string tempaffixId = actorStat.equiped[4].affixId;
            // 防具已破 → 换成破防具，保留原词条
            var tempItemInstance = new ItemInstance("ec_5000", 1, false, 0, 0);
            tempItemInstance.affixId = tempaffixId;
            tempItemInstance.affixStar = actorStat.equiped[4].affixStar;
            tempItemInstance.instanceId = actorStat.equiped[4].instanceId;
            tempItemInstance.dropToken = actorStat.equiped[4].dropToken;
            actorStat.equiped[4] = tempItemInstance;
            // 破防事件同步给其他客户端
            if (TeamBattleClient.IsRemoteControlled(this) && !TeamBattleClient.IsMyUnit(this))
                TeamBattleClient.BroadcastShieldBroken(this);
        }
        else
        {
            // Enemy shields are simply set to zero.
            shield = 0;
        }
    }

    internal string GetMsgAtkWithText(string atkText)
    {
        // Formats the message with GetBattlerName, so a riding unit speaks under its tank's name.
        return string.Format("{0} {1}！", GetBattlerName(), atkText);
    }

    internal string GetMsgAtk()
    {
        return string.Format("{0} 攻击！", GetBattlerName());
    }

    internal string GetMsgAtk(string itemId)
    {
        return string.Format("{0} 攻击！{1} 发射！", GetBattlerName(), StringUtil.GetNameById(itemId));
    }

    internal void RefreshTankMaoyanAnim()
    {
        if (tankStat != null)
        {
            // Needs the TankInstance child; without it, nothing changes.
            var ti = this.transform.Find("TankInstance");
            if (ti == null) return;
            // brokenKinds counts categories, not parts: at most one each for holes, computers and engines
            // that contain a broken part. That count turns on the first brokenKinds smoke animations, up
            // to 3.
            int brokenKinds = 0;
            foreach (var hole in tankStat.holes)
            {
                if (hole != null && hole.tankSituation == TankEquipSituation.Broken)
                {
                    brokenKinds++;
                    break;
                }
            }
            foreach (var c in tankStat.computer)
            {
                if (c != null && c.tankSituation == TankEquipSituation.Broken)
                {
                    brokenKinds++;
                    break;
                }
            }
            foreach (var e in tankStat.engine)
            {
                if (e != null && e.tankSituation == TankEquipSituation.Broken)
                {
                    brokenKinds++;
                    break;
                }
            }
            for (int i = 0; i < 3; i++)
            {
                // Children Anim_maoyan1 to Anim_maoyan3 are switched on in order: with 2 broken
                // kinds, 1 and 2 are shown and 3 is hidden. Missing children are skipped.
                Transform maoyan = ti.Find("Anim_maoyan" + (i + 1));
                if (maoyan == null) continue;
                maoyan.gameObject.SetActive(i < brokenKinds);
            }
        }
    }

    /// <summary>
    /// 获取对象的开火位置
    /// </summary>
    /// <returns></returns>
    internal Vector3 GetFirePos(string firePosName)
    {
        Transform firePosT = FindFirePosOrNull(firePosName);

        if (firePosT == null) // 没有开火原点时使用默认开火点
        {
            // Same 1.05 height as the default firepos made by InitForEnemy.
            return this.transform.position + new Vector3(0, 1.05f, 0);
        }
        return firePosT.position;
    }

    internal Transform GetFirePosTrans(string firePosName)
    {
        Transform firePosT = FindFirePosOrNull(firePosName);
        if (firePosT == null)
        {
            // Falls back to the unit's own transform when it has no firepos child.
            return this.transform;
        }
        return firePosT;
    }

    // firepos/<N号原点> 查找的统一入口
    private Transform FindFirePosOrNull(string firePosName)
    {
        var root = this.transform.Find("firepos");
        if (root == null) return null;
        // An empty name, or a name with no matching child, both resolve to the firepos root.
        if (string.IsNullOrEmpty(firePosName)) return root;          //空：默认开火点
        var sub = root.Find(firePosName);                              //具体编号的开火原点
        return sub != null ? sub : root;                        //编号找不到再退回默认点
    }

    /// <summary>
    /// 通过类型获取 miss 率
    /// </summary>
    /// <param name="bc"></param>
    /// <returns></returns>
    internal float GetMissRate(BattleCommand bc)
    {
        // Player-team actors start at 0.05 and add the tank computer rate while riding. Enemies
        // without actorStat use the config rate plus the sky and underground terms, and every unit
        // adds the two buff terms. Actor units on the Enemy team keep 0.05 plus only those two
        // terms.
        var ret = 0.05f;
        if (actorStat == null)
        {
            ret = enemyConfig.missRate;
            ret += BuffUtil.InTheSky(bc, this);
            ret += BuffUtil.UnderTheGround(bc, this);
        }
        else if (battlerTeam == BattlerTeam.Player)
        {
            if (tankStat != null) ret += tankStat.GetComputerMissRate();
        }
        ret += BuffUtil.shengcunbenneng(this);
        ret += BuffUtil.shuigui2(this);

        return ret;
    }

    /// <summary>
    /// 获取单位的命中率
    /// </summary>
    /// <returns></returns>
    internal float GetHitRate()
    {
        // Starts at 1.0; player-team riders add the computer hit rate, and all units add the three
        // buff terms.
        var ret = 1.0f;
        if (battlerTeam == BattlerTeam.Enemy)
        {
            ret = 1.0f;
        }
        else if (battlerTeam == BattlerTeam.Player)
        {
            if (tankStat != null) ret += tankStat.GetComputerHitRate();
        }
        ret += BuffUtil.affix_jinzhun(this);
        ret += BuffUtil.shajiaoshoutao(this);
        ret += BuffUtil.hitDown(this);
        return ret;
    }

    internal float GetEnmeyDataPower(PropertyType propertyType, bool legengdOnly = false)
    {
        float factor;
        if (propertyType == PropertyType.HP)
        {
            factor = StarConfig.HpFactor(legendLevel);
        }
        else if (propertyType == PropertyType.ATK)
        {
            factor = StarConfig.AtkFactor(legendLevel);
        }
        else if (propertyType == PropertyType.DEF)
        {
            factor = StarConfig.DefFactor(legendLevel);
        }
        else
        {
            factor = 1f;
        }
        // 敌方战斗力系数
        factor *= BattleTuning.EnemyPowerScale;
        if (!legengdOnly)
        {
            factor *= DataUtil.GetZhoumuPower(zhoumuNum);
        }
        return factor;
    }

    /// <summary>
    /// 获取对象暴击率
    /// </summary>
    /// <returns></returns>
    internal float GetBaojiRate()
    {
        // Base crit is 0.05 for actors, or the config rate for enemies, plus each buff term in
        // turn.
        var ret = 0.05f;
        if (actorStat == null)
        {
            ret = enemyConfig.baojiRate;
        }
        ret += BuffUtil.juji(this);
        ret += BuffUtil.affix_dongxi(this);
        ret += BuffUtil.affix_huixin(this);
        ret += BuffUtil.usingTiedan(this);
        ret += BuffUtil.affix_jichou(this);
        ret += BuffUtil.legend_jichou(this);
        return ret;
    }

    internal float GetBaoshangRate()
    {
        // Crit damage multiplier starts at 2.0, and the two affix terms are added on top.
        var ret = 2.0f;
        ret += BuffUtil.affix_wanmei(this);
        ret += BuffUtil.affix_zhenhun(this);
        return ret;
    }

    internal void SetExternalHp(int hp)
    {
        // Enemy-team units write enemyHp directly, without clamping. Others write the tank armour
        // while riding, or else HP, floored at 0 in both cases.
        if (battlerTeam == BattlerTeam.Enemy)
        {
            enemyHp = hp;
        }
        else
        {
            if (tankStat != null) tankStat.sp = Mathf.Max(0, hp);
            else if (actorStat != null) actorStat.hp = Mathf.Max(0, hp);
        }
    }

    internal int GetExternalHp()
    {
        // Mirrors SetExternalHp: armour while riding, HP on foot, and 0 when the unit has neither.
        if (battlerTeam == BattlerTeam.Enemy)
        {
            return enemyHp;
        }
        else
        {
            if (tankStat != null) return tankStat.sp;

            else if (actorStat != null)
                return actorStat.hp;
        }
        return 0;
    }




    internal string GetBattlerName()
    {
        // 玩家上车时：战车显示名 → battlerName → 战车 id
        // 传奇敌人：词条名 + 敌人名 + 星级
        if (battlerTeam == BattlerTeam.Player)
        {
            if (tankStat != null)
            {
                string tankName = StringUtil.GetTankNameSafe(tankStat.id);
                if (!string.IsNullOrEmpty(tankName)) return tankName;
                if (!string.IsNullOrEmpty(battlerName)) return battlerName;
                return tankStat.id;
            }
        }
        else if (legendLevel > 0)
        {
            // Legend units show the affix name, if any, then the unit name and one star per level,
            // coloured by level. For example, level 2 without an affix gives the name followed by
            // two stars.
            return StringUtil.GetQualityColorText(string.IsNullOrEmpty(legendAffixId) ? StringUtil.GetNameById(id) + GetStarStr(legendLevel) : StringUtil.GetNameById(legendAffixId) + StringUtil.GetNameById(id) + GetStarStr(legendLevel), legendLevel);
        }
        return battlerName;
    }

    private string GetStarStr(int legendLevel)
    {
        // Builds one ★ per level: 3 gives ★★★, and 0 or less gives an empty string.
        string str = "";
        for (int i = 0; i < legendLevel; i++)
        {
            str += "★";
        }
        return str;
    }

    internal float GetHpRate()
    {
        if (battlerTeam == BattlerTeam.Player)
        {
            // Player units use actor HP over its max, even while riding. Others use the raw
            // enemyHp over enemyHpMax.
            return ((float)actorStat.hp / (float)actorStat.GetHpMax());
        }
        else return enemyHp / (float)enemyHpMax;
    }

    /// <summary>
    /// 玩家当前战斗中，掉血和他自己血量上限的比率
    /// </summary>
    /// <returns></returns>
    internal float GetHpLoseRateForThisBattle()
    {
        if (battlerTeam == BattlerTeam.Player)
        {
            // Only losses count, measured against max HP: start 100, now 60, max 200 gives 0.2.
            // Healing above the start value gives 0.
            if (actorStat.hp < playerStartHp)
            {
                return (playerStartHp - actorStat.hp) / (float)actorStat.GetHpMax();
            }
        }
        return 0;
    }

    internal int GetEnemyAtk()
    {
        // The config atk is scaled by the full power factor, then each buff step is applied in
        // order.
        var powerValue = GetEnmeyDataPower(PropertyType.ATK);
        int ret = (int)(enemyConfig.atk * powerValue);
        ret = BuffUtil.legend_pohuai(this, ret);
        ret = BuffUtil.atkUp(this, ret);
        ret = BuffUtil.atkUp2(this, ret);
        ret = BuffUtil.maxieer(this, ret);
        return ret;
    }

    internal int GetEnemyHpMax()
    {
        var powerValue = GetEnmeyDataPower(PropertyType.HP);
        // Config hpMax times the full power factor, then legend_xuexing.
        int ret = (int)(enemyConfig.hpMax * powerValue);
        ret = BuffUtil.legend_xuexing(this, ret);
        return ret;
    }

    /// <summary>
    /// 通过affixId查找其词条数量
    /// </summary>
    /// <returns></returns>
    internal int GetComputerAffixNumById(string affixId)
    {
        // Adds up the affix stars of every computer with the given affix: stars 2 and 1 give 3.
        // Units that are not riding player units return 0.
        int affixStarSum = 0;
        if (battlerTeam == BattlerTeam.Player)
        {
            if (tankStat != null)
            {
                for (int i = 0; i < tankStat.computer.Length; i++)
                {
                    if (tankStat.computer[i] != null)
                    {
                        if (affixId.Equals(tankStat.computer[i].affixId))
                        {
                            affixStarSum += tankStat.computer[i].affixStar;
                        }
                    }
                }
            }
        }
        return affixStarSum;
    }

    /// <summary>
    /// 对象新的大回合开始
    /// </summary>
    internal void OnBigTurnStart()
    {
        // 重置大回合受伤统计
        this.hpLoseThisBigTurn = 0;
        // 重置大回合对敌伤害统计
        this.causeDamageThisBigTurn = 0;
        // kill_count 重置本大回合击杀计数
        this.killNumThisBigTurn = 0;

        if (this.battlerTeam == BattlerTeam.Player)
        {
            // The xiangong affix buff is only added when missing, for one turn, at the summed
            // armour affix stars.
            if (GetBuffNum(BuffID.affix_xiangong) == null)
            {
                int xiangongAffixNum = GetFangjuAffixNumById(BuffID.affix_xiangong); // 降功词条
                if (xiangongAffixNum > 0)
                {
                    AddBuffWithIntensity(BuffID.affix_xiangong, 1, xiangongAffixNum);
                }
            }

        }
        else if (this.battlerTeam == BattlerTeam.Enemy)
        {
            // An enemy with legend_lianyu puts ranshao on one random opponent for 2 turns, using
            // its own attack as the damage. The effect object is made only when the target lacks
            // one, and AddBuff may refuse because of bingdong.
            if (GetBuffNum(BuffID.legend_lianyu) != null)
            {
                //施加燃烧buff
                Battler target = BattleManager.GetInstance().GetRandomEnemySingle(this);
                var bi = target.AddBuff(BuffID.ranshao, 2, GetEnemyAtk());
                if (bi != null)
                {
                    string animObjName = "Anim_ranshaoBUFF";
                    bi.animId = animObjName;
                    if (target.transform.Find(animObjName) == null)
                    {
                        ActionUtil.CreateBuffAnimObj(target, animObjName);
                    }
                }
            }
        }

        // Runs for every team after the team-specific steps.
        BuffUtil.shuigui(this);
    }

    private int GetFangjuAffixNumById(string affixId)
    {
        int affixStarSum = 0;
        // Checks the same slots, from 3 on, as GetBattleStartBuff.
        for (int i = 3; i < actorStat.equiped.Length; i++)
        {
            var ii = actorStat.equiped[i];
            if (ii != null)
            {
                if (affixId.Equals(ii.affixId))
                {
                    affixStarSum += ii.affixStar;
                }
            }
        }
        return affixStarSum;
    }

    internal void SetBattlePosture(int index)
    {
        // Same as ChangeSprite: index must be within battleArr.
        spriteRenderer.sprite = battleArr[index];
    }

    internal BattleCommand GetAnshichuyaoBC()
    {
        // Auto-heal check. It needs HP at 50% or less, the dog_0003 skill and a usable recover
        // item from the local save, taken first in list order. The chance is the skill's first
        // number as a percent: 30 gives 0.3. The command targets this unit.
        if (GetHpRate() > 0.5F) return null;
        SkillInstance dogSkill = GetSkillInstance("dog_0003");
        if (dogSkill == null) return null;
        ItemInstance recoverItem = null;
        foreach (var item in SaveManager.GetSavePlayer().items)
        {
            if (item.itemType == ItemType.HumanRecover && item.canUseInBattle)
            {
                recoverItem = item;
                break;
            }
        }
        if (recoverItem == null) return null;
        if (!DataUtil.skillConfigDic.TryGetValue(dogSkill.id, out var sc) || sc == null)
        {
            // 配置里没有这个特技 → 本次不上药
            Debug.LogWarning($"[Battler] 找不到特技配置 {dogSkill.id} → 本次不自动用药");
            return null;
        }
        var number = sc.gameObject != null ? sc.gameObject.GetComponent<I_Number>() : null;
        if (number == null) { Debug.LogWarning($"[Battler] 特技 {dogSkill.id} 的动作对象没有 I_Number → 本次不自动用药"); return null; }
        var numberArr = number.GetNumber(dogSkill.skillLevel);
        if (numberArr == null || numberArr.Length == 0) return null;
        var chance = numberArr[0] / 100.0f;
        if (UnityEngine.Random.Range(0f, 1f) < chance)
        {
            // 满足条件吃药
            var bc = BattleCommand.NewForHumanItem(this, recoverItem);
            bc.targets = new List<Battler>();
            bc.targets.Add(this);
            return bc;
        }
        return null;
    }

    private SkillInstance GetSkillInstance(string id)
    {
        // Only player-team units search their skills; others return null.
        if (battlerTeam != BattlerTeam.Player) return null;
        foreach (var si in actorStat.skills)
        {
            if (si.id.Equals(id))
            {
                return si;
            }
        }
        return null;
    }

    //是否已经没有车了
    internal bool IsTankEmptySp()
    {
        // True only for a player-team unit still marked as riding whose armour is 0 or less.
        if (this.battlerTeam == BattlerTeam.Player && tankStat != null && tankStat.sp <= 0)
        {
            return true;
        }
        return false;
    }

    internal int GetHpMax()
    {
        if (actorStat != null)
        {
            // Actors use their stat max; enemies use the scaled GetEnemyHpMax rather than
            // enemyHpMax.
            return actorStat.GetHpMax();
        }
        else
        {
            return GetEnemyHpMax();
        }
    }

    internal void AddZhongsuan()
    {
        // Adds one to the tank's counter while riding, or to the actor's counter on foot; other
        // teams are left unchanged.
        if (this.battlerTeam == BattlerTeam.Player)
        {
            if(tankStat != null)
            {
                tankStat.zhongsuan++;
            }
            else actorStat.zhongsuan++;
        }
    }
}
