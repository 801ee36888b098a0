/*
 * Builds enemy group GameObjects in code from two sources. Build reads a group row from a JSON
 * table and caches the result per id, so repeat encounters reuse one object. BuildFromSpec builds
 * a one-off group from a BattleSpec JSON string and adds temporary EnemyConfig entries for units
 * that have no enemyId. It remembers that group, the spec and those ids, so ApplySpecLegend can
 * match battlers back to their spec unit and DestroyLastBuilt can remove all of them. Each enemy
 * gets a Battler whose battleSeq is its index in the group.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 敌群对象的运行时构建：按 Resources/Data/EnemyGroup.json 的配置建一个敌群对象
/// （EnemyGroupConfig + 每只怪一个子节点 Battler，子节点先不激活，开战时由 BattleManager 按只数激活）。
/// 同一敌群只建一次，像 prefab 一样每次遇敌都可再用；按 BattleSpec 建的敌群只用一场，战斗结束销毁。
/// </summary>
public static class RuntimeEnemyGroup
{
    [Serializable]
    private class GroupRow
    {
        public string id;
        public bool isRandom;
        public List<string> enemies = new List<string>();
    }

    [Serializable]
    private class GroupTable
    {
        public List<GroupRow> groups = new List<GroupRow>();
    }

    private const float EnemyGapX = 1.6f;
    private const float EnemyGapY = 1.5f;

    private static Dictionary<string, GroupRow> _rows;
    private static readonly Dictionary<string, GameObject> _built = new Dictionary<string, GameObject>();
    /// <summary>
    /// _lastBuilt and _lastSpec change together: BuildFromSpec sets both and DestroyLastBuilt
    /// clears both.
    /// </summary>
    private static GameObject _lastBuilt;
    private static BattleSpec _lastSpec;
    /// <summary>
    /// Ids added by AddCustomConfig for the current spec, so DestroyLastBuilt knows which table
    /// entries to remove.
    /// </summary>
    private static readonly List<string> _specConfigIds = new List<string>();

    private static Dictionary<string, GroupRow> Rows
    {
        get
        {
            // Loaded once. A missing asset leaves the table empty, and every Build then warns and
            // returns null. A repeated group id keeps the last row.
            if (_rows == null)
            {
                _rows = new Dictionary<string, GroupRow>();
                TextAsset ta = Resources.Load<TextAsset>("Data/EnemyGroup");
                if (ta != null)
                {
                    GroupTable table = JsonUtility.FromJson<GroupTable>(ta.text);
                    foreach (GroupRow row in table.groups)
                    {
                        _rows[row.id] = row;
                    }
                }
            }
            return _rows;
        }
    }

    /// <summary>敌群对象（同一敌群只建一次）；没有这个敌群时返回 null。</summary>
    public static GameObject Build(string groupId)
    {
        if (string.IsNullOrEmpty(groupId) || !Rows.TryGetValue(groupId, out GroupRow row))
        {
            Debug.LogWarning("[EnemyGroup] 没有敌群配置：" + groupId);
            return null;
        }
        // A cached group that was destroyed compares equal to null in Unity, so it falls through,
        // is rebuilt, and its dictionary entry is overwritten.
        if (_built.TryGetValue(groupId, out GameObject built) && built != null)
        {
            return built;
        }
        GameObject group = new GameObject(groupId);
        group.AddComponent<EnemyGroupConfig>().isRandom = row.isRandom;
        for (int i = 0; i < row.enemies.Count; i++)
        {
            AddEnemy(group, row.enemies[i], i, EnemyPos(i));
        }
        _built[groupId] = group;
        return group;
    }

    private static void AddEnemy(GameObject group, string enemyId, int i, Vector3 pos)
    {
        GameObject e = new GameObject(enemyId);
        e.transform.SetParent(group.transform, false);
        e.transform.localPosition = pos;
        e.AddComponent<SpriteRenderer>();
        e.AddComponent<AudioSource>();
        Battler b = e.AddComponent<Battler>();
        b.id = enemyId;
        b.battlerTeam = BattlerTeam.Enemy;
        b.battleSeq = i;
        e.SetActive(false);
    }

    /// <summary>
    /// 按热更侧的 BattleSpec JSON 建本场敌群（名字取 youdiEnemyId，没有为 BattleSpec）：图鉴单位按 enemyId，
    /// 自定义单位按给的属性和贴图临时建一行敌人配置；位置 (0,0) 的按默认站位。
    /// "" / 解析不了 / 没有单位 / 图鉴单位没有敌人配置都不是 spec，返回 null。上一次按 spec 建的仍在时先销毁。isBoss：spec 是否为 boss 战。
    /// </summary>
    public static GameObject BuildFromSpec(string specJson, out bool isBoss)
    {
        isBoss = false;
        BattleSpec spec = null;
        try
        {
            spec = string.IsNullOrEmpty(specJson) ? null : JsonConvert.DeserializeObject<BattleSpec>(specJson);
        }
        catch (JsonException e)
        {
            Debug.LogWarning("[EnemyGroup] BattleSpec 解析失败：" + e.Message);
        }
        // A catalog unit whose enemyId has no battle config rejects the whole spec. This check
        // runs before DestroyLastBuilt, so the previous spec group is kept on failure.
        if (spec == null || spec.units == null || spec.units.Count == 0
            || spec.units.Exists(u => !string.IsNullOrEmpty(u.enemyId) && DataUtil.GetEnemyConfigForBattle(u.enemyId) == null))
        {
            Debug.LogWarning("[EnemyGroup] 没有可用的 BattleSpec");
            return null;
        }
        DestroyLastBuilt();
        GameObject group = new GameObject(string.IsNullOrEmpty(spec.youdiEnemyId) ? "BattleSpec" : spec.youdiEnemyId);
        group.AddComponent<EnemyGroupConfig>();
        for (int i = 0; i < spec.units.Count; i++)
        {
            BattleSpecUnit u = spec.units[i];
            string enemyId = string.IsNullOrEmpty(u.enemyId) ? AddCustomConfig(u, i) : u.enemyId;
            // Exactly (0,0) means no position was given: unit 4 at (0,0) goes to EnemyPos(4) =
            // (-1.6, 0).
            AddEnemy(group, enemyId, i, u.x == 0f && u.y == 0f ? EnemyPos(i) : new Vector3(u.x, u.y, 0f));
        }
        _lastBuilt = group;
        _lastSpec = spec;
        isBoss = spec.isBoss;
        return group;
    }

    /// <summary>自定义单位：敌人表里临时加一行（id 为 spec_序号，名字进名字表），本场结束时移除</summary>
    private static string AddCustomConfig(BattleSpecUnit u, int i)
    {
        // Ids depend only on the unit index, so the next spec reuses the same ids after
        // DestroyLastBuilt has removed the old entries.
        string id = "spec_" + i;
        GameObject obj = new GameObject(id);
        obj.SetActive(false);
        // Kept across scene loads so the config survives the switch into battle; only
        // DestroyLastBuilt removes it.
        UnityEngine.Object.DontDestroyOnLoad(obj);
        EnemyConfig config = obj.AddComponent<EnemyConfig>();
        config.id = id;
        config.hpMax = u.hpMax;
        config.atk = u.atk;
        config.def = u.def;
        config.speed = u.speed;
        config.hit = u.hit;
        config.miss = u.miss;
        config.exp = u.exp;
        config.gold = u.gold;
        // An absent sprite list gives an empty array rather than null.
        config.spriteArr = u.sprites != null ? u.sprites.ConvertAll(SpriteUtil.GetSprite).ToArray() : new Sprite[0];
        DataUtil.enemyConfigDic[id] = config;
        DataUtil.nameDataDic[id] = new NameXmlData { id = id, name = string.IsNullOrEmpty(u.name) ? id : u.name };
        _specConfigIds.Add(id);
        return id;
    }

    /// <summary>按 spec 建的敌群开战时：这只按 spec 给的传奇星级上场，血量按星级放大</summary>
    internal static void ApplySpecLegend(GameObject prefab, Battler b)
    {
        // Only battlers of the group from the latest BuildFromSpec are changed. Groups from Build,
        // and battleSeq values past the end of the unit list, are left as they are.
        if (_lastSpec == null || prefab == null || prefab != _lastBuilt || b.battleSeq >= _lastSpec.units.Count)
        {
            return;
        }
        int legendLevel = _lastSpec.units[b.battleSeq].legendLevel;
        if (legendLevel > 0)
        {
            b.legendLevel = legendLevel;
            // Max HP is multiplied by the battler's HP power and current HP is refilled: 200 max
            // HP with a factor of 3.0 becomes 600, and current HP is set to 600.
            b.enemyHpMax = (int)(b.enemyHpMax * b.GetEnmeyDataPower(PropertyType.HP));
            b.enemyHp = b.enemyHpMax;
        }
    }

    /// <summary>敌群里第 i 只的位置：每列 3 只，前列 x=0，后列往左</summary>
    internal static Vector3 EnemyPos(int i)
    {
        // Integer division picks the column and the remainder picks the row: i=0 → (0, 1.5), i=2 →
        // (0, -1.5), i=4 → (-1.6, 0).
        return new Vector3(-(i / 3) * EnemyGapX, 1.5f - (i % 3) * EnemyGapY, 0f);
    }

    /// <summary>销毁按 spec 建的敌群和它临时加的敌人配置（按敌群配置建的留着再用）</summary>
    public static void DestroyLastBuilt()
    {
        if (_lastBuilt != null)
        {
            UnityEngine.Object.Destroy(_lastBuilt);
        }
        _lastBuilt = null;
        _lastSpec = null;
        // Entries are removed from both tables even when the config object is already gone.
        foreach (string id in _specConfigIds)
        {
            if (DataUtil.enemyConfigDic.TryGetValue(id, out EnemyConfig config) && config != null)
            {
                UnityEngine.Object.Destroy(config.gameObject);
            }
            DataUtil.enemyConfigDic.Remove(id);
            DataUtil.nameDataDic.Remove(id);
        }
        _specConfigIds.Clear();
    }
}
