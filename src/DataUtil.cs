/*
 * Holds every static config table as dictionaries and fills them from JSON text assets under
 * Resources/Data the first time the class is touched. Each JSON row becomes a GameObject under one
 * inactive root, carrying the table's main component populated from the row plus any extra
 * components the row lists, so rows can be read with GetComponent like prefab data. Load can run
 * again to rebuild everything; the Try* and battle lookups read these dictionaries, and the
 * remaining helpers hold level, skill and enum conversion rules.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 配置表。Unity 里表行是 prefab 上的组件；这里第一次用到时按 Resources/Data 下的 JSON
/// 在隐藏的 GameObject 上建出同样的组件（"components" 里列的组件按类型名一起挂上）。
/// </summary>
public static class DataUtil
{
    public static Dictionary<string, NameXmlData> nameDataDic = new Dictionary<string, NameXmlData>();
    public static Dictionary<string, ItemData> itemDataDic = new Dictionary<string, ItemData>();
    public static Dictionary<string, ActorConfig> actorConfigDic = new Dictionary<string, ActorConfig>();
    public static Dictionary<string, ActorSkinConfig> actorSkinDic = new Dictionary<string, ActorSkinConfig>();
    /// <summary>
    /// Keyed by the name of the row's prof enum value rather than an id.
    /// </summary>
    public static Dictionary<string, ProfConfig> profConfigDic = new Dictionary<string, ProfConfig>();
    public static Dictionary<string, SkillConfig> skillConfigDic = new Dictionary<string, SkillConfig>();
    public static Dictionary<string, TankConfig> tankConfigDic = new Dictionary<string, TankConfig>();
    // HotRes 已加载的敌人配置（先热更、再内置）；内置表行在 builtinEnemyConfigDic
    public static Dictionary<string, EnemyConfig> enemyConfigDic = new Dictionary<string, EnemyConfig>();
    // 内置敌人表（Unity 里是 Resources/Prefab/EnemyConfig 下的预制体）
    internal static Dictionary<string, EnemyConfig> builtinEnemyConfigDic = new Dictionary<string, EnemyConfig>();
    // 电梯表（Data/Lifts），地图 id → 随机遇敌的敌群 id（Data/MapEnemyGroups）
    public static List<LiftData> liftDataList = new List<LiftData>();
    /// <summary>
    /// This and liftDataList are replaced on each Load rather than cleared; a missing file yields
    /// an empty collection.
    /// </summary>
    public static Dictionary<string, List<string>> mapEnemyGroupDic = new Dictionary<string, List<string>>();

    /// <summary>
    /// Parent of every row object; Load destroys the previous root, so components fetched from an
    /// earlier Load belong to destroyed objects afterwards.
    /// </summary>
    private static GameObject root;

    /// <summary>
    /// The first use of any DataUtil member runs Load, so tables are filled before the first
    /// lookup.
    /// </summary>
    static DataUtil()
    {
        Load();
    }

    /// <summary>（重新）读入全部表</summary>
    internal static void Load()
    {
        nameDataDic.Clear();
        itemDataDic.Clear();
        actorConfigDic.Clear();
        actorSkinDic.Clear();
        profConfigDic.Clear();
        skillConfigDic.Clear();
        tankConfigDic.Clear();
        // Only builtinEnemyConfigDic is refilled below; enemyConfigDic is cleared here and nothing
        // in Load adds to it.
        enemyConfigDic.Clear();
        builtinEnemyConfigDic.Clear();
        if (root != null)
        {
            // Destroy takes effect at the end of the frame, so the old rows linger until then
            // while the new root is built.
            UnityEngine.Object.Destroy(root);
        }
        root = new GameObject("DataUtil");
        root.SetActive(false);//表行不参与帧循环
        UnityEngine.Object.DontDestroyOnLoad(root);

        TextAsset names = Resources.Load<TextAsset>("Data/Names");
        if (names != null)
        {
            foreach (var pair in JObject.Parse(names.text))
            {
                // Names is a flat JSON object mapping id to name string.
                nameDataDic[pair.Key] = new NameXmlData { id = pair.Key, name = (string)pair.Value };
            }
        }
        // Rows sharing an id overwrite earlier ones, so the last row wins.
        foreach (var c in LoadTable<ItemData>("Items")) itemDataDic[c.id] = c;
        foreach (var c in LoadTable<ActorConfig>("Actors")) actorConfigDic[c.id] = c;
        foreach (var c in LoadTable<ActorSkinConfig>("ActorSkins")) actorSkinDic[c.id] = c;
        foreach (var c in LoadTable<ProfConfig>("Profs")) profConfigDic[c.prof.ToString()] = c;
        foreach (var c in LoadTable<SkillConfig>("Skills")) skillConfigDic[c.id] = c;
        foreach (var c in LoadTable<TankConfig>("Tanks")) tankConfigDic[c.id] = c;
        foreach (var c in LoadTable<EnemyConfig>("Enemies")) builtinEnemyConfigDic[c.id] = c;
        TextAsset lifts = Resources.Load<TextAsset>("Data/Lifts");
        liftDataList = lifts != null ? JsonConvert.DeserializeObject<List<LiftData>>(lifts.text) : new List<LiftData>();
        TextAsset mapEnemies = Resources.Load<TextAsset>("Data/MapEnemyGroups");
        mapEnemyGroupDic = mapEnemies != null ? JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(mapEnemies.text) : new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Enums are read by member name and Sprite fields by sprite name.
    /// </summary>
    private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new StringEnumConverter(), new SpriteConverter() },
    });

    /// <summary>
    /// Returns one main component per row; a missing file logs a warning and returns an empty list,
    /// leaving that table empty.
    /// </summary>
    private static List<T> LoadTable<T>(string file) where T : Component
    {
        var list = new List<T>();
        TextAsset ta = Resources.Load<TextAsset>("Data/" + file);
        if (ta == null)
        {
            Debug.LogWarning("[DataUtil] 缺少配置表 Data/" + file);
            return list;
        }
        foreach (JObject row in JArray.Parse(ta.text))
        {
            JToken comps = row["components"];
            // The component list is taken out before Populate so only the row's own fields are
            // written onto T.
            row.Remove("components");
            // The object is named after the row's id, or after its prof value for rows without an
            // id.
            var go = new GameObject((string)row["id"] ?? (string)row["prof"]);
            go.transform.SetParent(root.transform, false);
            T main = go.AddComponent<T>();
            serializer.Populate(row.CreateReader(), main);
            if (comps != null)
            {
                foreach (JObject c in comps)
                {
                    string typeName = (string)c["type"];
                    c.Remove("type");
                    // A type name is first looked up in this code's assembly, then as
                    // UnityEngine.<name> in the assembly holding GameObject; Assembly.GetType
                    // needs the namespace-qualified name for any other type.
                    Type t = typeof(DataUtil).Assembly.GetType(typeName) ?? typeof(GameObject).Assembly.GetType("UnityEngine." + typeName);
                    if (t == null)
                    {
                        Debug.LogWarning("[DataUtil] " + file + " 里的组件类型不存在：" + typeName);
                        // An unknown component type is skipped, but the row itself is still added.
                        continue;
                    }
                    serializer.Populate(c.CreateReader(), go.AddComponent(t));
                }
            }
            list.Add(main);
        }
        return list;
    }

    /// <summary>表里的图按名字给（占位图，名字即图名）</summary>
    private class SpriteConverter : JsonConverter<Sprite>
    {
        public override Sprite ReadJson(JsonReader reader, Type objectType, Sprite existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return SpriteUtil.GetSprite(reader.Value as string);
        }

        public override void WriteJson(JsonWriter writer, Sprite value, JsonSerializer serializer)
        {
            writer.WriteValue(value != null ? value.name : null);
        }
    }

    internal static bool TryGetItemData(string id, out ItemData itemData)
    {
        itemData = null;
        // The null check comes first because Dictionary throws on a null key; ids mapped to null
        // also return false.
        return id != null && itemDataDic.TryGetValue(id, out itemData) && itemData != null;
    }

    internal static bool TryGetSkillConfig(string id, out SkillConfig skillConfig)
    {
        skillConfig = null;
        return id != null && skillConfigDic.TryGetValue(id, out skillConfig) && skillConfig != null;
    }

    internal static bool TryGetActorConfig(string id, out ActorConfig actorConfig)
    {
        actorConfig = null;
        return id != null && actorConfigDic.TryGetValue(id, out actorConfig) && actorConfig != null;
    }

    /// <summary>战斗用角色配置：表里没有的角色（如别的客户端的角色）用主角的配置顶上</summary>
    internal static ActorConfig GetActorConfigForBattle(string actorId)
    {
        ActorConfig config;
        if (TryGetActorConfig(actorId, out config))
        {
            return config;
        }
        Debug.LogWarning("[DataUtil] 角色配置不存在：" + actorId + " → 用 main1");
        // If main1 is missing as well, the result is null.
        TryGetActorConfig("main1", out config);
        return config;
    }

    /// <summary>战斗用敌人配置：先热更资源，再内置表</summary>
    internal static EnemyConfig GetEnemyConfigForBattle(string enemyId)
    {
        return HotRes.LoadEnemyConfig(enemyId);
    }

    /// <summary>升到下一级累计需要的经验（0 级为 0）：100、300、600……</summary>
    internal static int GetExpMax(int level)
    {
        if (level <= 0) return 0;
        // Example: level 1 needs 100, level 2 needs 300, level 3 needs 50*3*4 = 600.
        return 50 * level * (level + 1);
    }

    /// <summary>按职业表，到当前等级可学而还没学的特技</summary>
    internal static List<string> GetActorNotLearnSkill(ActorStat actorStat)
    {
        var list = new List<string>();
        ActorConfig actorConfig;
        ProfConfig profConfig;
        if (!TryGetActorConfig(actorStat.id, out actorConfig)
            || !profConfigDic.TryGetValue(actorConfig.prof.ToString(), out profConfig) || profConfig == null)
        {
            // A missing actor or profession config gives an empty list.
            return list;
        }
        // sic.num is compared with the actor's level, so it is the level from which the skill can
        // be learned; a skill listed twice is returned once.
        foreach (var sic in profConfig.skillToLeartList)
        {
            if (sic != null && sic.num <= actorStat.level && !actorStat.HasSkill(sic.id) && !list.Contains(sic.id))
            {
                list.Add(sic.id);
            }
        }
        return list;
    }

    /// <summary>特技 soldier_0001（武器精通）：武器攻击力按特技数值的百分比加成</summary>
    internal static int soldier_0001(int value, ActorStat actorStat)
    {
        SkillInstance si = actorStat.GetSkillInstance("soldier_0001");
        SkillConfig sc;
        if (si == null || !TryGetSkillConfig(si.id, out sc))
        {
            return 0;
        }
        I_Number number = sc.GetComponent<I_Number>();
        int[] arr = number != null ? number.GetNumber(si.skillLevel) : null;
        if (arr == null || arr.Length == 0)
        {
            return 0;
        }
        // Returns only the bonus, not value plus bonus: value 50 at 20 gives 10; 0 when the skill
        // is not learned or has no numbers.
        return value * arr[0] / 100;
    }

    /// <summary>周目系数：一周目为 1，之后每周目加 0.5</summary>
    internal static float GetZhoumuPower(int zhoumu)
    {
        // Example: zhoumu 3 gives 2.0; 0 and 1 both give 1.
        return 1f + 0.5f * Math.Max(0, zhoumu - 1);
    }

    internal static DamageType GetDamageType(AttackProperty attackProperty)
    {
        // Conversion goes by member name, so it only works for names both enums share; a missing
        // name makes Enum.Parse throw.
        return (DamageType)Enum.Parse(typeof(DamageType), attackProperty.ToString());
    }

    internal static AttackProperty GetAttackTypeByDamageType(DamageType damageType)
    {
        return (AttackProperty)Enum.Parse(typeof(AttackProperty), damageType.ToString());
    }

    internal static bool IsHumanEquip(ItemType itemType)
    {
        return itemType == ItemType.HumanWeapon || itemType == ItemType.HumanArmor;
    }

    internal static bool IsTankItem(ItemType itemType)
    {
        // Relies on enum order: every ItemType declared at or after TankMain counts as a tank
        // item.
        return itemType >= ItemType.TankMain;
    }

    internal static bool IsHumanBattleUseItem(ItemType itemType)
    {
        return itemType == ItemType.HumanRecover || itemType == ItemType.HumanBattle;
    }
}
