/*
 * Keeps the map-side state: the player object, a chain of follower objects, the active map root
 * and a pause flag raised by battles, join dialogs and fading teleports. EnterSaveLocation turns
 * the save into objects and places the player, and EnterGameScene swaps which map root is active.
 * A battle request pauses, sets battleSceneBusy and loads the battle scene additively, and further
 * requests are refused until OnBattleEnd clears the flag. The other handlers write into the save
 * from SaveManager and update map objects: joining actors, parked and towed tanks, tank overload
 * and map damage.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// 地图管理：当前地图与玩家、队员，地图事件 id，遇敌开战与战斗结束，传送，地图伤害，停放的战车。
/// 地图场景的美术不在工程内：地图根对象按地图 id 命名（已有则沿用，没有则建空地图），事件对象挂在它下面。
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; GetInstance returns null until a GameManager component exists, which
    /// GameBoot.EnterMap creates.
    /// </summary>
    static GameManager instance;

    public bool isPause;
    public GameObject player;
    /// <summary>
    /// Each entry follows the one before it and the first follows player; rebuilt from
    /// save.actors[1..] on every EnterSaveLocation.
    /// </summary>
    public List<GameObject> teamFollower = new List<GameObject>();
    public string activeGameSceneId;
    public GameObject gameSceneRoot;

    // 玩家所乘战车货仓超载，不能开动
    internal bool tankMoveLimit;

    /// <summary>
    /// Map roots cached by map id, because GameObject.Find only sees active objects and roots
    /// switched off by EnterGameScene must still be found.
    /// </summary>
    readonly Dictionary<string, GameObject> sceneRoots = new Dictionary<string, GameObject>();
    /// <summary>
    /// Blocks a second battle request between OnBattleForEnemyGroup and OnBattleEnd.
    /// </summary>
    bool battleSceneBusy;

    public static GameManager GetInstance()
    {
        return instance;
    }

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // 新档的起点
    const string StartActorId = "main1";
    const string StartLocId = "town_01";

    /// <summary>
    /// 读档后接管：放下玩家与队员，进入存档所在地图的位置（新档：主角入队，从起始地图开始）
    /// </summary>
    public void EnterSaveLocation()
    {
        SavePlayer save = SaveManager.GetSavePlayer();
        // An empty team means a new save: main1 joins at its table initLevel; an id missing from
        // actorConfigDic throws here.
        if (save.actors.Count == 0)
        {
            save.actors.Add(new ActorStat(StartActorId, DataUtil.actorConfigDic[StartActorId].initLevel));
        }
        if (string.IsNullOrEmpty(save.locId))
        {
            save.locId = StartLocId;
            save.locX = 0.5f;
            save.locY = 0.5f;
        }
        if (player == null)
        {
            player = Instantiate(PrefabUtil.GetPlayerObj());
            player.name = "Player";
            player.SetActive(true);
        }
        // The first actor drives the player object; the rest become followers.
        player.GetComponent<PlayerContorlNew>().actorStat = save.actors[0];
        // Old followers are destroyed and the list cleared before rebuilding, so repeated calls do
        // not stack followers.
        foreach (GameObject follower in teamFollower)
        {
            Destroy(follower);
        }
        teamFollower.Clear();
        for (int i = 1; i < save.actors.Count; i++)
        {
            AddFollower(save.actors[i]);
        }
        EnterGameScene(save.locId, new Vector3(save.locX, save.locY, 0));
    }

    void AddFollower(ActorStat actorStat)
    {
        GameObject follower = new GameObject(actorStat.id);
        GameObject spriteObj = new GameObject("Sprite");
        spriteObj.transform.SetParent(follower.transform, false);
        spriteObj.AddComponent<SpriteRenderer>();
        follower.transform.position = player.transform.position;
        TeamFollowerControl tfc = follower.AddComponent<TeamFollowerControl>();
        // Chaining to the current last follower builds the queue in save order.
        GameObject lead = teamFollower.Count > 0 ? teamFollower[teamFollower.Count - 1] : player;
        tfc.Init(lead, actorStat.id, actorStat.tankId);
        teamFollower.Add(follower);
    }

    GameObject GetSceneRoot(string locId)
    {
        GameObject root;
        // A cached root that was destroyed compares equal to null and is looked up again.
        if (!sceneRoots.TryGetValue(locId, out root) || root == null)
        {
            root = GameObject.Find(locId);
            if (root == null)
            {
                // A map with no root in the scene gets an empty one, so teleport points under it
                // will not be found.
                root = new GameObject(locId);
            }
            sceneRoots[locId] = root;
        }
        return root;
    }

    void EnterGameScene(string locId, Vector3 pos)
    {
        GameObject root = GetSceneRoot(locId);
        // The old root is switched off only when the map changes; moving within one map keeps it
        // active.
        if (gameSceneRoot != null && gameSceneRoot != root)
        {
            gameSceneRoot.SetActive(false);
        }
        activeGameSceneId = locId;
        gameSceneRoot = root;
        root.SetActive(true);
        player.GetComponent<PlayerContorlNew>().PlaceAt(pos);
    }

    /// <summary>
    /// 地图事件的存档 id：地图 id + 事件对象名
    /// </summary>
    public string GetEventId(GameObject eventObj)
    {
        // Example: map town_01 and object Chest give town_01_Chest; same-named objects on one map
        // share an id.
        return activeGameSceneId + "_" + eventObj.name;
    }

    /// <summary>
    /// 遇敌：填好敌群，请求战斗场景（叠加加载），战斗结束前地图暂停
    /// </summary>
    public void OnBattleForEnemyGroup(GameObject enemyGroup)
    {
        // Encounters arriving while a battle scene is requested are dropped.
        if (battleSceneBusy)
        {
            return;
        }
        isPause = true;
        BattleParam.enemyGroupPrefab = enemyGroup;
        // 遇敌地点（服务端掉落按地图 + 坐标定位）；向服务端开局在战斗场景的 BattleManager 开战时
        BattleParam.locId = activeGameSceneId;
        BattleParam.locX = player != null ? player.transform.position.x : 0f;
        BattleParam.locY = player != null ? player.transform.position.y : 0f;
        battleSceneBusy = true;
        // Additive loading keeps the map scene and its objects alive under the battle.
        SceneManager.LoadSceneAsync(SceneID.Battle, LoadSceneMode.Additive);
    }

    /// <summary>
    /// 热更侧开战：按 BattleSpec 的 JSON 建本场敌群并遇敌。"" 或用不了的 spec、战斗中都不开战，返回 false
    /// </summary>
    public bool OnBattleForSpec(string specJson)
    {
        // Checked before building so no group is created during a battle.
        if (battleSceneBusy)
        {
            return false;
        }
        GameObject group = RuntimeEnemyGroup.BuildFromSpec(specJson, out bool isBoss);
        if (group == null)
        {
            return false;
        }
        // isBoss is written only on this path, before the shared encounter path.
        BattleParam.isBoss = isBoss;
        OnBattleForEnemyGroup(group);
        return true;
    }

    /// <summary>
    /// 战斗场景请求后到战斗结束前为真
    /// </summary>
    public bool BattleSceneBusy()
    {
        return battleSceneBusy;
    }

    /// <summary>
    /// 战斗结束（战斗场景已卸载）：回到地图
    /// </summary>
    public void OnBattleEnd(bool isAlive, bool isWin)
    {
        battleSceneBusy = false;
        // 战斗中延后的自动上云，战斗结束补传一次
        HunterNet.CloudSaveManager.TryFlushDeferredCombatSave();
        if (!isAlive)
        {
            Debug.Log("队伍全灭");
        }
        isPause = false;
    }

    /// <summary>
    /// 新人加入：存档里加入角色，地图上的人物换成跟在队尾的队员
    /// </summary>
    public void HandleNewHumanJoin(string actorId, GameObject actorObj, UnityAction onFinish)
    {
        SavePlayer save = SaveManager.GetSavePlayer();
        // The actor enters the save right away; the map object becomes a follower only in the
        // panel's close callback. An id missing from actorConfigDic throws.
        ActorStat actorStat = new ActorStat(actorId, DataUtil.actorConfigDic[actorId].initLevel);
        save.actors.Add(actorStat);
        isPause = true;
        AsidePanel.GetInstance().Open(StringUtil.GetNameById(actorId) + "加入了队伍！", () => { }, () =>
        {
            AsidePanel.GetInstance().Close();
            actorObj.SetActive(false);
            AddFollower(actorStat);
            isPause = false;
            if (onFinish != null) onFinish.Invoke();
        });
    }

    /// <summary>
    /// 新战车已入库并停在地图上
    /// </summary>
    public void HandleNewTank(string tankId)
    {
        Debug.Log("取得战车：" + tankId);
        isPause = false;
    }

    /// <summary>
    /// 战车停在 pos：记下位置，地图上显示停放的战车
    /// </summary>
    public void OnDownFromTank(Vector3 pos, string tankId, string dipanId, string direction)
    {
        TankStat tank = SaveManager.GetSavePlayer().GetTankStatById(tankId);
        if (tank != null)
        {
            tank.locId = activeGameSceneId;
            tank.locX = pos.x;
            tank.locY = pos.y;
            tank.directionRecord = direction;
        }
        // An existing Tank_<id> child is reused, so parking the same tank again moves one object
        // rather than adding another.
        Transform old = gameSceneRoot.transform.Find("Tank_" + tankId);
        GameObject tankObj = old != null ? old.gameObject : new GameObject("Tank_" + tankId);
        tankObj.transform.SetParent(gameSceneRoot.transform, false);
        tankObj.transform.position = pos;
        SpriteRenderer sr = tankObj.GetComponent<SpriteRenderer>();
        if (sr == null) sr = tankObj.AddComponent<SpriteRenderer>();
        TankConfig tankConfig;
        // An unknown dipanId leaves the sprite as it was; otherwise the first walk frame for the
        // given direction is shown.
        if (DataUtil.tankConfigDic.TryGetValue(dipanId, out tankConfig))
        {
            Sprite[] arr = PlayerContorlNew.WalkSprites(direction, tankConfig.spriteArrUp, tankConfig.spriteArrDown, tankConfig.spriteArrLeft, tankConfig.spriteArrRight);
            if (arr != null && arr.Length > 0) sr.sprite = arr[0];
        }
    }

    /// <summary>
    /// 货仓变化后重新判断玩家所乘战车能否开动（货仓超过格数则不能）
    /// </summary>
    public void UpdateTankMoveLimit()
    {
        // Reset first, so every early return leaves the tank movable.
        tankMoveLimit = false;
        PlayerContorlNew ctrl = player != null ? player.GetComponent<PlayerContorlNew>() : null;
        if (ctrl == null || ctrl.actorStat == null || string.IsNullOrEmpty(ctrl.actorStat.tankId))
        {
            return;
        }
        TankStat tank = SaveManager.GetSavePlayer().GetTankStatById(ctrl.actorStat.tankId);
        TankConfig tankConfig = tank != null ? tank.GetTankConfig() : null;
        // Example: itemMax 8 with 9 items blocks moving; exactly 8 does not.
        tankMoveLimit = tankConfig != null && tank.items.Count > tankConfig.itemMax;
    }

    /// <summary>
    /// 解除牵引：被牵引的战车停在玩家所在处
    /// </summary>
    public void QianyinOff(string tankId)
    {
        SavePlayer save = SaveManager.GetSavePlayer();
        // The tow id is cleared before parking; the tank is drawn with its previously recorded
        // direction.
        save.qianyinTankId = "";
        TankStat tank = save.GetTankStatById(tankId);
        if (tank != null && player != null)
        {
            OnDownFromTank(player.transform.position, tank.id, tank.dipanId, tank.directionRecord);
        }
    }

    /// <summary>
    /// 地图伤害（地雷等）：坐在战车里的由战车装甲承受，否则人物扣血。还有人活着返回 true
    /// </summary>
    public bool OnGetMapDamage(int damage)
    {
        SavePlayer save = SaveManager.GetSavePlayer();
        bool anyAlive = false;
        foreach (ActorStat actor in save.actors)
        {
            // Fallen actors take no damage and do not count as alive.
            if (actor.hp <= 0)
            {
                continue;
            }
            TankStat tank = string.IsNullOrEmpty(actor.tankId) ? null : save.GetTankStatById(actor.tankId);
            // A tank with armor takes the full hit with no carry-over: sp 5 and damage 20 leaves
            // sp 0 and hp unchanged, so only the next hit reaches the actor.
            if (tank != null && tank.sp > 0)
            {
                tank.sp = Mathf.Max(0, tank.sp - damage);
            }
            else
            {
                actor.hp = Mathf.Max(0, actor.hp - damage);
            }
            if (actor.hp > 0)
            {
                anyAlive = true;
            }
        }
        if (!anyAlive)
        {
            AsidePanel.GetInstance().Open("全员倒下了……", () => { }, () => { }, false);
        }
        return anyAlive;
    }

    /// <summary>
    /// 传送到地图 locId 的传送点 tpId（地图根对象下同名的子对象）；fade 时先暗场 0.2 秒
    /// </summary>
    public void OnTP(string locId, string tpId, bool fade)
    {
        // GetSceneRoot creates an empty root for an unknown map, so a missing point only logs a
        // warning and nothing moves.
        Transform tp = GetSceneRoot(locId).transform.Find(tpId);
        if (tp == null)
        {
            Debug.LogWarning("没有传送点：" + locId + "/" + tpId);
            return;
        }
        // The position is read before any wait, and the delayed move uses this value.
        Vector3 pos = tp.position;
        if (!fade)
        {
            EnterGameScene(locId, pos);
            return;
        }
        // isPause covers the 0.2 s wait and is lowered right after the move.
        isPause = true;
        StoryHelper.Wait(0.2f, () =>
        {
            EnterGameScene(locId, pos);
            isPause = false;
        });
    }
}
