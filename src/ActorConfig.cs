/*
 * Holds per-actor and per-profession settings as Unity components, the JSON-saved state of each
 * actor, and a resolver that lays an optional skin over an actor's base look. ActorSkinResolver.Of
 * reads the equipped skin id from the save, finds ActorConfig and ActorSkinConfig by id in
 * DataUtil, and fills each ActorAppearance slot from the skin where it is set and from the base
 * config otherwise. It caches each result under "actorId|skinId". ActorStat is seeded from the
 * ProfConfig matching the actor's profession, and ProfConfig.OnLevelUp adds random growth once per
 * level. Equipment sums read slots 3 and up only.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scene component with an actor's base look and starting values; prof picks the ProfConfig that
/// ActorStat is built from, and the GameObject's SpriteRenderer sprite doubles as the head
/// portrait.
/// </summary>
public class ActorConfig : MonoBehaviour
{
    public string id;
    public ActorRace race;
    public ActorProfession prof;
    public bool canOperate = true;
    public Sprite eyeSprite;

    //行走动画
    public Sprite[] spriteArrUp;
    public Sprite[] spriteArrDown;
    public Sprite[] spriteArrLeft;
    public Sprite[] spriteArrRight;

    //战斗动画
    public Sprite[] battleArr;

    //角色挂了之后的立绘
    public Sprite deadSpriteWalk;
    public Sprite deadSpriteBattle;

    //初始属性
    public int initLevel = 1;//默认初始等级为1

    //初始队伍排序
    public int teamSort = 1;

    public Sprite GetHeadSprite()
    {
        // Needs a SpriteRenderer on the same GameObject; without one GetComponent returns null and
        // this line throws.
        return gameObject.GetComponent<SpriteRenderer>().sprite;
    }

    internal string GetPropName()
    {
        return StringUtil.GetPropName(prof);
    }

    internal bool IsPeopleRace()
    {
        // Every race except Dog and Xiong counts as people, so a race added to the enum later is
        // treated as people unless listed here.
        if (race == ActorRace.Dog || race == ActorRace.Xiong)
        {
            return false;
        }
        return true;
    }
}

/// <summary>
/// Skin data looked up by id in DataUtil.actorSkinDic; ActorSkinResolver.Of uses a slot only when
/// it is non-null, or for arrays non-empty, and otherwise keeps the ActorConfig value.
/// </summary>
public class ActorSkinConfig : MonoBehaviour
{
    public string id;            // 皮肤Id
    public string actorId;       // 所属角色Id
    public string skinName;

    [Header("下面留空 = 沿用原皮（可只填其中一两项，做局部皮肤）")]
    public string previewAddr;
    public Sprite headSprite;    // 头像

    public Sprite eyeSprite;     // 表情

    //行走动画
    public Sprite[] spriteArrUp;
    public Sprite[] spriteArrDown;
    public Sprite[] spriteArrLeft;
    public Sprite[] spriteArrRight;

    //战斗动画
    public Sprite[] battleArr;

    //角色挂了之后的立绘
    public Sprite deadSpriteWalk;
    public Sprite deadSpriteBattle;
}

/// <summary>
/// 角色当前外观（皮肤解析结果）：皮肤里留空的项自动回退到 ActorConfig 原皮。
/// </summary>
public class ActorAppearance
{
    public Sprite Head;
    public Sprite Eye;
    public Sprite DeadWalk;
    public Sprite DeadBattle;
    public Sprite[] Up;
    public Sprite[] Down;
    public Sprite[] Left;
    public Sprite[] Right;
    public Sprite[] Battle;

    /// <summary>
    /// True only when no ActorSkinConfig was found, including a skin id that is set but missing
    /// from actorSkinDic; a found skin that leaves every slot empty still gives false.
    /// </summary>
    public bool IsDefaultSkin; // 没有匹配到皮肤
}

/// <summary>
/// 角色皮肤解析器：当前皮肤 = 存档 actorSkinDic[角色Id]，找不到回退原皮。
/// 皮肤配置经 DataUtil.actorSkinDic 索引加载，结果按 角色Id|皮肤Id 缓存。
/// </summary>
public static class ActorSkinResolver
{
    /// <summary>
    /// Entries are only removed by ClearCache, so config changes made after an actor's first lookup
    /// are not seen until it is called; a null skin id gives a key like "a1|", so the base look is
    /// cached apart from every skin.
    /// </summary>
    private static readonly Dictionary<string, ActorAppearance> _cache
        = new Dictionary<string, ActorAppearance>();

    /// <summary>清缓存。</summary>
    public static void ClearCache()
    {
        _cache.Clear();
    }

    /// <summary>角色当前装扮的皮肤Id（未穿装扮为 null）。</summary>
    public static string CurrentSkinId(string actorId)
    {
        // Any exception while reading the save, such as before it is loaded, is swallowed and
        // treated as no skin.
        try
        {
            var save = SaveManager.GetSavePlayer();
            if (save == null || save.actorSkinDic == null || string.IsNullOrEmpty(actorId))
            {
                return null;
            }
            string skinId;
            return save.actorSkinDic.TryGetValue(actorId, out skinId) ? skinId : null;
        }
        catch
        {
            return null; // 存档未就绪等情况
        }
    }

    public static ActorAppearance Of(string actorId)
    {
        // The save is read on every call and only the built appearance is cached, so changing
        // actorSkinDic takes effect on the next call without ClearCache.
        return Of(actorId, CurrentSkinId(actorId));
    }

    public static ActorAppearance Of(string actorId, string skinId)
    {
        if (string.IsNullOrEmpty(actorId)) return null;

        // For example actor "a1" with skin "s2" gives "a1|s2".
        string key = actorId + "|" + skinId;
        ActorAppearance cached;
        if (_cache.TryGetValue(key, out cached) && cached != null)
        {
            return cached;
        }

        ActorConfig config;
        // A missing actor config leaves config null; the appearance is still built and cached,
        // with every fallback null.
        DataUtil.actorConfigDic.TryGetValue(actorId, out config);

        ActorSkinConfig skin = null;
        if (!string.IsNullOrEmpty(skinId))
        {
            // A skin id absent from actorSkinDic leaves skin null, so the result is the base look
            // with IsDefaultSkin true.
            DataUtil.actorSkinDic.TryGetValue(skinId, out skin);
        }

        var appearance = new ActorAppearance();
        appearance.IsDefaultSkin = (skin == null);

        // The base head comes from the ActorConfig's SpriteRenderer sprite, not from a dedicated
        // field.
        appearance.Head = Pick(skin != null ? skin.headSprite : null, config != null ? config.GetHeadSprite() : null);
        appearance.Eye = Pick(skin != null ? skin.eyeSprite : null, config != null ? config.eyeSprite : null);
        appearance.Up = PickArr(skin != null ? skin.spriteArrUp : null, config != null ? config.spriteArrUp : null);
        appearance.Down = PickArr(skin != null ? skin.spriteArrDown : null, config != null ? config.spriteArrDown : null);
        appearance.Left = PickArr(skin != null ? skin.spriteArrLeft : null, config != null ? config.spriteArrLeft : null);
        appearance.Right = PickArr(skin != null ? skin.spriteArrRight : null, config != null ? config.spriteArrRight : null);
        appearance.Battle = PickArr(skin != null ? skin.battleArr : null, config != null ? config.battleArr : null);
        appearance.DeadWalk = Pick(skin != null ? skin.deadSpriteWalk : null, config != null ? config.deadSpriteWalk : null);
        appearance.DeadBattle = Pick(skin != null ? skin.deadSpriteBattle : null, config != null ? config.deadSpriteBattle : null);

        // The cached object is handed to every caller with the same key, so changing its fields
        // changes what later callers get.
        _cache[key] = appearance;
        return appearance;
    }

    /// <summary>头像快捷：皮肤头像优先，否则原皮。</summary>
    public static Sprite HeadOf(string actorId)
    {
        var appearance = Of(actorId);
        if (appearance != null && appearance.Head != null) return appearance.Head;
        // Reached when actorId is empty or neither the skin nor the base config gave a head
        // sprite.
        return SpriteUtil.GetHeadSprite(actorId);
    }

    private static Sprite Pick(Sprite skinValue, Sprite baseValue)
    {
        return skinValue != null ? skinValue : baseValue;
    }

    private static Sprite[] PickArr(Sprite[] skinValue, Sprite[] baseValue)
    {
        // A skin array needs at least one element to override, so an empty array counts as unset,
        // while a single sprite only has to be non-null.
        return (skinValue != null && skinValue.Length > 0) ? skinValue : baseValue;
    }
}

/// <summary>
/// Per-actor progress written to the save through Newtonsoft.Json; internal fields marked
/// JsonProperty are included.
/// </summary>
[System.Serializable]
public class ActorStat
{
    public string id;
    public int level = 1;
    public int exp;
    public int skillPoint;
    public int hp;
    public int hpMax;
    public float battleLevel;
    public float tankLevel;
    public float strength;
    public float speed;
    public float stamina;
    public List<SkillInstance> skills = new List<SkillInstance>();//主角的所有技能
    [JsonProperty] // 非公共成员的属性要显式声明出来
    internal int zhongsuan;
    public string call;//称呼前缀，为空则不带
    public string tankId;//坦克id
    [JsonProperty]
    internal ItemInstance[] equiped = new ItemInstance[9];
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool paralyzed;//麻痹

    public ActorStat()
    {

    }

    /// <summary>
    /// 按职业初始属性和等级构建
    /// </summary>
    /// <param name="actorId"></param>
    /// <param name="level"></param>
    public ActorStat(string actorId, int level)
    {
        id = actorId;
        this.level = level;

        // Throws KeyNotFoundException if the actor id, or its profession name as a string, is
        // missing from these dictionaries.
        ActorConfig actorConfig = DataUtil.actorConfigDic[id];
        ProfConfig profConfig = DataUtil.profConfigDic[actorConfig.prof.ToString()];
        hpMax = profConfig.hpMaxInit;
        battleLevel = profConfig.battleLevelInit;
        tankLevel = profConfig.tankLevelInit;
        strength = profConfig.strengthInit;
        speed = profConfig.speedInit;
        stamina = profConfig.staminaInit;
        if (level > 1)
        {

            // Runs one random growth step per level above 1, for example three for level 4;
            // OnLevelUp does not touch level, which is already set above.
            for (int i = level - 1; i > 0; i--)
            {
                profConfig.OnLevelUp(this);
            }
            // Exp starts at the previous level's threshold, for example GetExpMax(3) for level 4.
            exp = DataUtil.GetExpMax(level - 1);
        }
        // Nothing is equipped yet, so this is the base hpMax.
        hp = GetHpMax();
        List<string> skillIdList = DataUtil.GetActorNotLearnSkill(this);
        foreach (string skillId in skillIdList)
        {
            skills.Add(new SkillInstance(skillId));
        }
    }

    internal int GetExpNeed()
    {
        // Can be zero or negative once exp reaches the threshold; nothing here levels the actor
        // up.
        return DataUtil.GetExpMax(this.level) - this.exp;
    }

    internal int GetHpMax()
    {
        return hpMax + GetEquipHpMaxUp();
    }

    internal int GetEquipHpMaxUp()
    {
        int up = 0;
        if (equiped == null)
        {
            // 兼容旧版存档数据: 该字段没有值时保持原始HP上限, 取值为0.
            return up;
        }
        //前面三个是武器 不计算
        for (int i = 3; i < equiped.Length; i++)
        {
            ItemData itemData;
            if (equiped[i] != null && DataUtil.TryGetItemData(equiped[i].id, out itemData)
                && itemData != null && itemData.startBuff != null
                && itemData.startBuff.Count > 0)
            {
                for (int j = 0; j < itemData.startBuff.Count; ++j)
                {
                    StringIntConfig sic = itemData.startBuff[j];
                    // Only hpMaxUp buffs count, summed over every matching entry of every armour
                    // item, for example +20 and +15 give 35.
                    if (sic != null && BuffID.hpMaxUp.Equals(sic.id))
                    {
                        up += sic.num;
                    }
                }
            }
        }
        return up;
    }

    /// <summary>
    /// 获取角色的名称
    /// </summary>
    /// <returns></returns>
    internal string GetActorName()
    {
        return ActorNameLookup.Of(id);
    }

    internal bool OnAddHp(int value)
    {
        bool isFullHp = false;
        hp += value;
        int hpMax = GetHpMax();
        // Healing past the max is clamped and reported as full; a negative value is applied
        // without a lower clamp, so hp can go below zero.
        if (hp >= hpMax)
        {
            hp = hpMax;
            isFullHp = true;
        }
        return isFullHp;
    }

    internal bool IsFullHp()
    {
        // Exact equality, so hp above the current max reads as not full.
        return hp == GetHpMax();
    }

    internal bool IsHumanTeamer()
    {
        ActorConfig actorConfig;
        if (!DataUtil.TryGetActorConfig(id, out actorConfig) || actorConfig == null)
        {
            return false;
        }
        if (actorConfig.race == ActorRace.Human)
        {
            return true;
        }
        return false;
    }

    internal int GetDef()
    {
        int sum = 0;
        //前面三个是武器 不加防御
        for (int i = 3; i < equiped.Length; i++)
        {
            if (equiped[i] != null && DataUtil.TryGetItemData(equiped[i].id, out ItemData itemData))
            {
                // Armour values are summed and truncated stamina is added, for example armour 5
                // and 7 with stamina 10.6 gives 22.
                sum += itemData.value;
            }
        }
        sum += (int)stamina;
        return sum;
    }

    internal int GetRes(AttackProperty ap)
    {
        int sum = 0;
        for (int i = 3; i < equiped.Length; i++)
        {
            if (equiped[i] != null && DataUtil.TryGetItemData(equiped[i].id, out ItemData itemData))
            {
                // Attack properties not listed here add nothing.
                switch (ap)
                {
                    case AttackProperty.Fire:
                        sum += itemData.defFire;
                        break;
                    case AttackProperty.Ice:
                        sum += itemData.defIce;
                        break;
                    case AttackProperty.Electricity:
                        sum += itemData.defElectricity;
                        break;
                    case AttackProperty.Sound:
                        sum += itemData.defSound;
                        break;
                    case AttackProperty.Gas:
                        sum += itemData.defGas;
                        break;
                    case AttackProperty.Laser:
                        sum += itemData.defLaser;
                        break;
                }
            }
        }
        return sum;
    }

    internal int GetStrength()
    {
        return (int)strength;
    }

    internal int GetSpeed()
    {
        int sum = 0;
        //前面三个是武器 不加速度
        for (int i = 3; i < equiped.Length; i++)
        {
            if (equiped[i] != null && DataUtil.TryGetItemData(equiped[i].id, out ItemData itemData))
            {
                sum += itemData.speed;
            }
        }
        sum += (int)speed;
        return sum;
    }

    internal int GetStamina()
    {
        return (int)stamina;
    }

    /// <summary>
    /// 计算攻击力
    /// </summary>
    /// <returns></returns>
    internal int GetAtkByIndex(int index)
    {
        // An out-of-range index, an empty slot or an unknown item all fall back to bare strength.
        if (index < 0 || index >= this.equiped.Length || equiped[index] == null)
        {
            return GetStrength();
        }

        ItemData itemData;
        if (!DataUtil.TryGetItemData(equiped[index].id, out itemData))
        {
            return GetStrength();
        }
        return GetAtkByItem(itemData, equiped[index]);
    }

    internal int GetAtkByItem(ItemData itemData, ItemInstance itemInstance)
    {
        // Truncated strength plus the item value plus what DataUtil.soldier_0001 returns for that
        // value and this actor.
        return GetStrength() + itemData.value + DataUtil.soldier_0001(itemData.value, this);
    }



    internal void OnAddExp(int exp)
    {
        // At the cap incoming exp is dropped and stored exp is lowered to MaxLevelExpCap if above
        // it; below the cap exp is added with no clamp and no level change.
        if (RuntimeTuning.MaxLevelEnabled && level >= RuntimeTuning.MaxLevel)
        {
            // On the cap: no more levels; bank at most the cap-level threshold.
            int cap = RuntimeTuning.MaxLevelExpCap;
            if (this.exp > cap)
            {
                this.exp = cap;
            }
            return;
        }
        this.exp += exp;
    }

    internal int GetBattleLevel()
    {
        // Star counts of armour carrying this affix add to truncated battle level, for example 3.9
        // with 2 stars gives 5.
        int affixNum = GetFangjuAffixNum(BuffID.affix_kuangzhan);
        return (int)battleLevel + affixNum;
    }

    internal int GetTankLevel()
    {
        int affixNum = GetFangjuAffixNum(BuffID.affix_kuangbiao);
        return (int)tankLevel + affixNum;
    }

    internal int GetFangjuAffixNum(string affixId)
    {
        int sum = 0;
        for (int i = 3; i < equiped.Length; i++)
        {
            ItemInstance itemInstance = equiped[i];
            // affixId must not be null, since Equals is called on it.
            if (itemInstance != null && !string.IsNullOrEmpty(itemInstance.affixId) && affixId.Equals(itemInstance.affixId))
            {
                sum += itemInstance.affixStar;
            }
        }
        return sum;
    }

    internal bool HasSkill(string skillId)
    {
        foreach (SkillInstance skillInstance in skills)
        {
            if (skillInstance.id.Equals(skillId))
            {
                return true;
            }
        }
        return false;
    }

    internal void OnInn(bool skillRecoverLimit = false)
    {
        // An actor at 0 hp or below gets no healing, keeps paralysis and keeps its skill uses.
        if (hp <= 0)
        {
            return;
        }
        hp = GetHpMax();
        paralyzed = false;
        foreach (var skillInstance in this.skills)
        {
            if (skillRecoverLimit)
            {
                // 施放过的技能只回复 1 次施放
                skillInstance.RecoverUseTimes(1);
            }
            else
            {
                skillInstance.InitUseTimes();
            }

        }
    }

    internal string GetCallName()
    {
        //为空不带上前缀
        if (!string.IsNullOrEmpty(this.call))
        {
            // The prefix name and the actor name are joined with no separator.
            return StringUtil.GetNameById(call) + ActorNameLookup.Of(id);
        }
        else
        {
            return ActorNameLookup.Of(id);
        }

    }

    internal SkillInstance GetSkillInstance(string id)
    {
        foreach (SkillInstance skillInstance in skills)
        {
            if (skillInstance.id.Equals(id))
            {
                return skillInstance;
            }
        }
        return null;
    }

}

/// <summary>
/// Per-profession starting and growth values, found in DataUtil.profConfigDic by the profession's
/// ToString name.
/// </summary>
public class ProfConfig : MonoBehaviour
{
    public ActorProfession prof;

    [Header("初始属性")]
    public int hpMaxInit;
    public float battleLevelInit;
    public float tankLevelInit;
    public float strengthInit;
    public float speedInit;
    public float staminaInit;

    [Header("成长属性")]
    public int hpMaxGrow;
    public float battleLevelGrow;
    public float tankLevelGrow;
    public float strengthGrow;
    public float speedGrow;
    public float staminaGrow;


    public ActorProperty OnLevelUpGetActorPropertyChange(ActorStat actorStat)
    {
        ActorProperty oldValue = new ActorProperty();
        oldValue.hpMax = actorStat.hpMax;
        oldValue.battleLevel = actorStat.battleLevel;
        oldValue.tankLevel = actorStat.tankLevel;
        oldValue.strength = actorStat.strength;
        oldValue.speed = actorStat.speed;
        oldValue.stamina = actorStat.stamina;
        oldValue.skillPoint = actorStat.skillPoint;

        OnLevelUp(actorStat);
        // OnLevelUp leaves level alone, so this is where a normal level-up raises it.
        actorStat.level++;

        // Float stats report the change of their truncated values, so 3.7 to 4.2 gives 1 while 3.1
        // to 3.8 gives 0.
        ActorProperty change = new ActorProperty()
        {
            hpMax = actorStat.hpMax - oldValue.hpMax,
            battleLevel = (int)actorStat.battleLevel - (int)oldValue.battleLevel,
            tankLevel = (int)actorStat.tankLevel - (int)oldValue.tankLevel,
            strength = (int)actorStat.strength - (int)oldValue.strength,
            speed = (int)actorStat.speed - (int)oldValue.speed,
            stamina = (int)actorStat.stamina - (int)oldValue.stamina,
            skillPoint = actorStat.skillPoint - (int)oldValue.skillPoint
        };
        // Skill ids are only reported here; they are not added to skills.
        List<string> newLearnSkillIds = DataUtil.GetActorNotLearnSkill(actorStat);
        change.newSkillIds = newLearnSkillIds;
        return change;//前后两条的差值
    }

    public void OnLevelUp(ActorStat actorStat)
    {
        //按范围成长
        float rangeMin = 0.8f;
        float rangeMax = 1.2f;

        // Each stat grows by 80% to 120% of its growth value; for HP, hpMaxGrow 10 gives 8.0 to
        // 12.0, truncated to 8 to 12.
        actorStat.hpMax += (int)UnityEngine.Random.Range(this.hpMaxGrow * rangeMin, this.hpMaxGrow * rangeMax);
        actorStat.battleLevel += UnityEngine.Random.Range(this.battleLevelGrow * rangeMin, this.battleLevelGrow * rangeMax);
        actorStat.tankLevel += UnityEngine.Random.Range(this.tankLevelGrow * rangeMin, this.tankLevelGrow * rangeMax);
        actorStat.strength += UnityEngine.Random.Range(this.strengthGrow * rangeMin, this.strengthGrow * rangeMax);
        actorStat.speed += UnityEngine.Random.Range(this.speedGrow * rangeMin, this.speedGrow * rangeMax);
        actorStat.stamina += UnityEngine.Random.Range(this.staminaGrow * rangeMin, this.staminaGrow * rangeMax);


        // The int overload of Random.Range excludes the upper bound, so each level gives 8 to 12
        // skill points.
        int skillPointNew = UnityEngine.Random.Range(8, 13);
        actorStat.skillPoint += skillPointNew;
    }

    [Header("技能配置")]
    public List<StringIntConfig> skillToLeartList = new List<StringIntConfig>();

}

public class ActorProperty
{
    public int hpMax = 0;
    public float battleLevel = 0;
    public float tankLevel = 0;
    public float strength = 0;
    public float speed = 0;
    public float stamina = 0;

    public float skillPoint = 0;

    //升级后可学习的技能
    public List<string> newSkillIds = new List<string>();
}

public class StopTankContorl : MonoBehaviour
{
    public string tankId;
}
