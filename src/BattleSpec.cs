/*
 * Describes one battle as a list of units. Each unit either points at an enemy by id and legend
 * level or carries its own stats. Units are added through chainable Add and AddCustom calls, and
 * the spec is serialized with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// 一场战斗的完整数据描述（热更 C# 侧）。
/// </summary>
[Serializable]
public class BattleSpec
{
    public bool isBoss;
    public string youdiEnemyId;

    /// <summary>参战单位列表。</summary>
    public List<BattleSpecUnit> units;

    public static BattleSpec New()
    {
        // Starts with an empty list so adders can chain at once; a spec made with plain new has a
        // null list, which both adders create on first use.
        return new BattleSpec { units = new List<BattleSpecUnit>() };
    }

    public BattleSpec Add(string enemyId, int legendLevel = 0, float x = 0, float y = 0)
    {
        if (units == null) units = new List<BattleSpecUnit>();
        units.Add(new BattleSpecUnit
        {
            enemyId = enemyId,
            legendLevel = legendLevel,
            x = x,
            y = y
        });
        // Returns the same spec for chaining, e.g. New().Add("a").Add("b", 2) holds two units in
        // call order.
        return this;
    }

    /// <summary>
    /// 直接给定属性的“自定义单位”（hp/攻击/防御/速度/sprites）。
    /// </summary>
    public BattleSpec AddCustom(string name, int hpMax, int atk, int def, int speed,
        List<string> sprites = null, float x = 0, float y = 0)
    {
        if (units == null) units = new List<BattleSpecUnit>();
        // Leaves enemyId null and legendLevel 0; hit, miss, exp and gold also stay 0 because they
        // are not set here.
        units.Add(new BattleSpecUnit
        {
            name = name,
            hpMax = hpMax,
            atk = atk,
            def = def,
            speed = speed,
            sprites = sprites,
            x = x,
            y = y
        });
        return this;
    }

    public string ToJson()
    {
        // Any serialization exception is swallowed and turned into an empty string, so callers
        // have to treat "" as failure.
        try { return JsonConvert.SerializeObject(this); }
        catch { return ""; }
    }
}

/// <summary>spec 里的一个单位：要么指向一个图鉴敌人（enemyId + legendLevel），
/// 要么直接给定属性（name/hpMax/atk/def/speed + sprites）。</summary>
[Serializable]
public class BattleSpecUnit
{
    public string enemyId;
    public string name;
    public int legendLevel;
    public int hpMax;
    public int atk;
    public int def;
    public int speed;
    public int hit;
    public int miss;
    public int exp;
    public int gold;
    public float x;
    public float y;
    public List<string> sprites;
}
