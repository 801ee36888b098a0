using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 敌群对象的运行时构建：按 Resources/Data/EnemyGroup.json 的配置建一个敌群对象
/// （EnemyGroupConfig + 每只怪一个子节点 Battler，子节点先不激活，开战时由 BattleManager 按只数激活）。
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
    private static GameObject _lastBuilt;

    private static Dictionary<string, GroupRow> Rows
    {
        get
        {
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

    /// <summary>建出敌群对象；没有这个敌群时返回 null。上一次建的仍在时先销毁。</summary>
    public static GameObject Build(string groupId)
    {
        if (string.IsNullOrEmpty(groupId) || !Rows.TryGetValue(groupId, out GroupRow row))
        {
            Debug.LogWarning("[EnemyGroup] 没有敌群配置：" + groupId);
            return null;
        }
        DestroyLastBuilt();
        GameObject group = new GameObject(groupId);
        group.AddComponent<EnemyGroupConfig>().isRandom = row.isRandom;
        for (int i = 0; i < row.enemies.Count; i++)
        {
            GameObject e = new GameObject(row.enemies[i]);
            e.transform.SetParent(group.transform, false);
            e.transform.localPosition = EnemyPos(i);
            e.AddComponent<SpriteRenderer>();
            e.AddComponent<AudioSource>();
            Battler b = e.AddComponent<Battler>();
            b.id = row.enemies[i];
            b.battlerTeam = BattlerTeam.Enemy;
            b.battleSeq = i;
            e.SetActive(false);
        }
        _lastBuilt = group;
        return group;
    }

    /// <summary>敌群里第 i 只的位置：每列 3 只，前列 x=0，后列往左</summary>
    internal static Vector3 EnemyPos(int i)
    {
        return new Vector3(-(i / 3) * EnemyGapX, 1.5f - (i % 3) * EnemyGapY, 0f);
    }

    public static void DestroyLastBuilt()
    {
        if (_lastBuilt != null)
        {
            UnityEngine.Object.Destroy(_lastBuilt);
            _lastBuilt = null;
        }
    }
}
