/*
 * Builds inactive template objects on demand and caches them in static fields. One is the leader's
 * walking template; the others are the battle buff configs read from a JSON text asset, one hidden
 * GameObject per buff, keyed by its id. Enemy groups are handed on to RuntimeEnemyGroup. Callers
 * Instantiate copies, and the cached objects themselves stay inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 预制体：玩家行走模板、敌群、战斗 buff 配置（Data/BattleBuff，预制体名即 buff id）。
/// 模板对象不激活，用时 Instantiate。
/// </summary>
public static class PrefabUtil
{
    /// <summary>
    /// Row shape for JsonUtility, whose fields are matched to the JSON keys by name.
    /// </summary>
    [Serializable]
    class BattleBuffRow
    {
        public string id;
        public int maxIntensity = 99;
        public int maxTurnLeft = 99;
        public float damageTransIntensityRate;
    }

    [Serializable]
    class BattleBuffTable
    {
        public BattleBuffRow[] buffs;
    }

    static GameObject playerObj;
    static Dictionary<string, BuffConfig> battleBuffDic;

    /// <summary>
    /// 玩家（队长）模板：子节点 0 显示行走图，子节点 HeadName 为头顶名牌，带 PlayerContorlNew，行走图取 main1 的当前装扮
    /// </summary>
    public static GameObject GetPlayerObj()
    {
        // Unity's null check is also true after the template has been destroyed, so a destroyed
        // template is rebuilt from scratch.
        if (playerObj == null)
        {
            playerObj = new GameObject("Player");
            // Deactivated before any component is added, so PlayerContorlNew and HeadNamePlate on
            // the template do not run Awake until a copy is activated.
            playerObj.SetActive(false);
            GameObject spriteObj = new GameObject("Sprite");
            spriteObj.transform.SetParent(playerObj.transform, false);
            spriteObj.AddComponent<SpriteRenderer>();
            // 头顶名牌（同屏化身在这里显示玩家名与离开标记）
            GameObject headName = new GameObject("HeadName");
            headName.transform.SetParent(playerObj.transform, false);
            headName.AddComponent<HeadNamePlate>();
            PlayerContorlNew ctrl = playerObj.AddComponent<PlayerContorlNew>();
            ActorAppearance appearance = ActorSkinResolver.Of("main1");
            // With no appearance for main1, the four sprite arrays are left unset here.
            if (appearance != null)
            {
                ctrl.spriteArrUp = appearance.Up;
                ctrl.spriteArrDown = appearance.Down;
                ctrl.spriteArrLeft = appearance.Left;
                ctrl.spriteArrRight = appearance.Right;
            }
        }
        return playerObj;
    }

    /// <summary>
    /// 敌群（按 Data/EnemyGroup 建出），没有该敌群时返回 null
    /// </summary>
    public static GameObject GetEnemyGroupObj(string groupId)
    {
        return RuntimeEnemyGroup.Build(groupId);
    }

    /// <summary>
    /// buff 配置，没有该 buff 时返回 null
    /// </summary>
    public static BuffConfig GetBattleBuff(string key)
    {
        // 场景切换会销毁表行物体：缓存失效时重建
        if (battleBuffDic == null || battleBuffDic.Values.Any(c => c == null))
        {
            battleBuffDic = new Dictionary<string, BuffConfig>();
            TextAsset asset = Resources.Load<TextAsset>("Data/BattleBuff");
            // A missing asset leaves the dictionary empty. An empty dictionary holds no null
            // values, so it is never reloaded, and every lookup returns null.
            if (asset != null)
            {
                foreach (BattleBuffRow row in JsonUtility.FromJson<BattleBuffTable>(asset.text).buffs)
                {
                    GameObject obj = new GameObject(row.id);
                    obj.SetActive(false);
                    BuffConfig config = obj.AddComponent<BuffConfig>();
                    config.maxIntensity = row.maxIntensity;
                    config.maxTurnLeft = row.maxTurnLeft;
                    config.damageTransIntensityRate = row.damageTransIntensityRate;
                    // A repeated id overwrites the earlier entry.
                    battleBuffDic[row.id] = config;
                }
            }
        }
        BuffConfig result;
        battleBuffDic.TryGetValue(key, out result);
        return result;
    }
}
