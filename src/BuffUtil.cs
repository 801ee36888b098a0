/*
 * Applies battle buff and affix effects through static hooks that read buffs or affix counts on a
 * Battler. Value hooks take a damage, defence, attack or action count and return it scaled, or
 * return a fractional bonus. When their condition fails they give back the input, or 0, so they
 * can be chained with each one scaling the last result. Turn-tick hooks show a BattleMsgPanel
 * message, apply damage through BattleManager and call onfinish at the end of that chain, or at
 * once when nothing applies. State lives in BuffInstance intensity, turnLeft and remark, the
 * player save and BattleTuning; ClearOnBattlerTurnEnd resets the xietongFlag and fanjiFlag limits.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System;
public class BuffUtil
{
    /// <summary>
    /// Arms the juji buff when the command used the skill with id "hunter_0002". The skill's first
    /// configured number at the current skill level is stored as text in the new buff's remark.
    /// juji later reads it back and divides by 100, so a stored 30 becomes a 0.3 bonus. A null
    /// command, or one without a skill, returns with no effect.
    /// </summary>
    internal static void hunter_0002(BattleCommand battleCommand)
    {
        if (battleCommand == null)
        {
            return;
        }
        if (battleCommand.skillInstance == null)
        {
            return;
        }
        if ("hunter_0002".Equals(battleCommand.skillInstance.id))
        {
            // GetNumber is indexed at 0, so the skill's number list for that level needs at least
            // one entry, and the skill id must resolve in skillConfigDic.
            int number = DataUtil.skillConfigDic[battleCommand.skillInstance.id].gameObject.GetComponent<I_Number>().GetNumber(battleCommand.skillInstance.skillLevel)[0];
            // The number is concatenated with an empty string to turn it into the remark text.
            battleCommand.user.AddBuff(BuffID.juji, 1).remark = number + "";
        }
    }
    /// <summary>
    /// Turn tick for the bingdong buff: after a message, it deals Ice damage equal to the buff's
    /// intensity with no attacker recorded, then hands the buff to OnTirggerBuff and finally calls
    /// onfinish. Without the buff it calls onfinish at once, so the caller's turn flow continues
    /// either way.
    /// </summary>
    internal static void bingdong(Battler battler, UnityAction onfinish)
    {
        BuffInstance bi = battler.GetBuffNum(BuffID.bingdong);
        if (bi != null)
        {
            // Intensity is copied into a local before the panel opens, so the closures use the
            // strength as it was when the tick started.
            int damage = bi.intensity;
            BattleMsgPanel.GetInstance().Open(string.Format("{0}被冷气包围", battler.GetBattlerName()), BattleManager.GetClearFlag(), () =>
            {
                BattleManager.GetInstance().ApplyDamageCommon(new DamageInput(damage, null, battler, DamageType.Ice), () =>
                {
                    // OnTirggerBuff runs only inside the damage callback, so the buff is processed
                    // after its damage has been applied.
                    battler.OnTirggerBuff(bi, () =>
                    {
                        onfinish.Invoke();
                    });
                }, false);
            }, false);
        }
        else
        {
            onfinish.Invoke();
        }
    }
    /// <summary>
    /// Same sequence as bingdong for the ranshao buff, with Fire damage equal to intensity and its
    /// own message.
    /// </summary>
    internal static void ranshao(Battler battler, UnityAction onfinish)
    {
        BuffInstance bi = battler.GetBuffNum(BuffID.ranshao);
        if (bi != null)
        {
            int damage = bi.intensity;
            BattleMsgPanel.GetInstance().Open(string.Format("{0}被火焰包围", battler.GetBattlerName()), BattleManager.GetClearFlag(), () =>
            {
                BattleManager.GetInstance().ApplyDamageCommon(new DamageInput(damage, null, battler, DamageType.Fire), () =>
                {
                    battler.OnTirggerBuff(bi, () =>
                    {
                        onfinish.Invoke();
                    });
                }, false);
            }, false);
        }
        else
        {
            onfinish.Invoke();
        }
    }
    /// <summary>
    /// Turn tick for acid damage on player-team battlers. zhongsuan is a percentage of maximum SP
    /// when the battler has tankStat, otherwise of maximum HP. Enemies, and battlers with zhongsuan
    /// of 0 or less, go straight to onfinish. Otherwise the flow is message, damage, a 0.5 second
    /// wait, then onfinish.
    /// </summary>
    internal static void zhongsuan(Battler battler, UnityAction onfinish)
    {
        if (battler.battlerTeam == BattlerTeam.Player)
        {
            if (battler.tankStat != null)
            {
                if (battler.tankStat.zhongsuan > 0)
                {
                    // Math.Round uses banker's rounding by default, so a max of 250 with zhongsuan
                    // 5 gives 12.5 and rounds to 12, while zhongsuan 3 gives 7.5 and rounds to 8.
                    int damage = (int)Math.Round(battler.tankStat.GetSpMax() * battler.tankStat.zhongsuan / 100f);
                    // The floor of 1 keeps a small max or a small percentage from rounding down to
                    // zero damage.
                    damage = Math.Max(1, damage);
                    BattleMsgPanel.GetInstance().Open(string.Format("{0}被酸腐蚀", battler.GetBattlerName()), BattleManager.GetClearFlag(), () =>
                    {
                        BattleManager.GetInstance().ApplyDamageCommon(new DamageInput(damage, null, battler, DamageType.Normal), () =>
                        {
                            // A fixed 0.5 second pause follows the damage here instead of an
                            // OnTirggerBuff call, so this effect does not pass through the buff's
                            // trigger handling.
                            BattleManager.GetInstance().WaitCommon(0.5f, () =>
                            {
                                onfinish.Invoke();
                            });
                        }, false);
                    }, false);
                }
                else
                {
                    onfinish.Invoke();
                }
            }
            else
            {
                // A player battler without tankStat is read through actorStat, so such battlers
                // must have actorStat set.
                if (battler.actorStat.zhongsuan > 0)
                {
                    // Same rounding and floor of 1 as the SP branch, but based on maximum HP.
                    int damage = (int)Math.Round(battler.actorStat.GetHpMax() * battler.actorStat.zhongsuan / 100f);
                    damage = Math.Max(1, damage);
                    BattleMsgPanel.GetInstance().Open(string.Format("{0}被酸腐蚀", battler.GetBattlerName()), BattleManager.GetClearFlag(), () =>
                    {
                        BattleManager.GetInstance().ApplyDamageCommon(new DamageInput(damage, null, battler, DamageType.Normal), () =>
                        {
                            BattleManager.GetInstance().WaitCommon(0.5f, () =>
                            {
                                onfinish.Invoke();
                            });
                        }, false);
                    }, false);
                }
                else
                {
                    onfinish.Invoke();
                }
            }
        }
        else
        {
            onfinish.Invoke();
        }
    }
    /// <summary>
    /// Returns the shengcunbenneng buff's remark value as a fraction, so a remark of 15 gives 0.15;
    /// without the buff it returns 0.
    /// </summary>
    internal static float shengcunbenneng(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.shengcunbenneng) != null)
        {
            return battler.GetBuffRemarkValue(BuffID.shengcunbenneng) / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Counterpart of hunter_0002: reads the percentage that method wrote into the juji remark and
    /// returns it as a fraction.
    /// </summary>
    internal static float juji(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.juji) != null)
        {
            return battler.GetBuffRemarkValue(BuffID.juji) / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Bonus of 1.5% per intensity point, so intensity 4 gives about 0.06.
    /// </summary>
    internal static float affix_dongxi(Battler battler)
    {
        BuffInstance buffNum = battler.GetBuffNum(BuffID.affix_dongxi);
        if (buffNum != null)
        {
            return buffNum.intensity * 1.5f / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Counts affixes through GetComputerAffixNumById rather than a buff instance, at 3% each. The
    /// product is integer math before the float division, so 2 affixes give 0.06.
    /// </summary>
    internal static float affix_huixin(Battler battler)
    {
        int affixNum = battler.GetComputerAffixNumById(BuffID.affix_huixin);
        if (affixNum > 0)
        {
            return affixNum * 3 / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Same pattern as affix_huixin at 5% per affix, so 3 affixes give 0.15.
    /// </summary>
    internal static float affix_jinzhun(Battler battler)
    {
        int affixNum = battler.GetComputerAffixNumById(BuffID.affix_jinzhun);
        if (affixNum > 0)
        {
            return affixNum * 5 / 100f;
        }
        return 0;
    }
    /// <summary>
    /// 3% per intensity point of the affix_wanmei buff; the product stays an integer until the
    /// division by 100f.
    /// </summary>
    internal static float affix_wanmei(Battler battler)
    {
        BuffInstance buffNum = battler.GetBuffNum(BuffID.affix_wanmei);
        if (buffNum != null)
        {
            return buffNum.intensity * 3 / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Consumes the attacker's affix_xiangong buff on a hit with positive damage, raising damage by
    /// intensity percent: 200 damage at intensity 25 becomes 250. The defender's own affix_xiangong
    /// buff is removed on the same hit. Zero or negative damage leaves both buffs in place.
    /// </summary>
    internal static int affix_xiangong(int damage, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            if (atker != null)
            {
                BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_xiangong);
                if (buffNum != null)
                {
                    float rate = buffNum.intensity / 100f;
                    // The cast truncates toward zero, so any fractional damage is dropped.
                    damage = (int)(damage * (1 + rate));
                    atker.RemoveBuff(BuffID.affix_xiangong);
                }
            }
            // defer is dereferenced without a null check, so callers must pass a defender.
            if (defer.GetBuffNum(BuffID.affix_xiangong) != null)
            {
                defer.RemoveBuff(BuffID.affix_xiangong);
            }
        }
        return damage;
    }
    /// <summary>
    /// Raises damage by 10% per intensity point while the defender is at 70% HP or more; intensity
    /// 2 gives a multiplier of about 1.2. Below that threshold, with no attacker, or with no
    /// positive damage, the value passes through unchanged.
    /// </summary>
    internal static int affix_poshi(int damage, Battler atker, Battler defer)
    {
        if (damage > 0 && atker != null)
        {
            BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_poshi);
            if (buffNum != null)
            {
                if (defer.GetHpRate() >= 0.7f)
                {
                    float rate = 1 + 0.1f * buffNum.intensity;
                    damage = (int)(damage * rate);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Scales damage with the defender's missing HP. Every full 15% of HP lost counts as one level,
    /// and each level adds 1.5% per intensity point of the attacker's affix_xinyan buff.
    /// </summary>
    internal static int affix_xinyan(int damage, Battler atker, Battler defer)
    {
        if (damage > 0 && atker != null)
        {
            BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_xinyan);
            if (buffNum != null)
            {
                float hpRate = defer.GetHpRate();
                // The cast floors the ratio. At 50% HP the levels are 0.5 / 0.15 = 3.33, giving 3,
                // and with intensity 2 the multiplier is about 1.09. A defender missing less than
                // 15% gets no bonus.
                int dengji = (int)((1 - hpRate) / 0.15f);
                if (dengji > 0)
                {
                    damage = (int)(damage * (1 + dengji * 0.015f * buffNum.intensity));
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// The damage type comes from the item data's attackProperty alone, mapped through
    /// DataUtil.GetDamageType.
    /// </summary>
    internal static DamageType GetDamageType(ItemData itemData, ItemInstance itemInstance, Battler atker)
    {
        return DataUtil.GetDamageType(itemData.attackProperty);
    }
    /// <summary>
    /// Multiplies Fire damage by 1.5 when the attacker has affix_relie and the damage's origin type
    /// is also Fire, so damage whose type was changed to Fire from another type gets no bonus. The
    /// next five methods repeat this rule for Ice, Laser, Gas, Electricity and Sound, each with its
    /// own affix buff.
    /// </summary>
    internal static int affix_relie(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Fire)
        {
            if (atker.GetBuffNum(BuffID.affix_relie) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Ice version of the affix_relie rule, keyed on affix_linlie.
    /// </summary>
    internal static int affix_linlie(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Ice)
        {
            if (atker.GetBuffNum(BuffID.affix_linlie) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Laser version of the affix_relie rule, keyed on affix_jilie.
    /// </summary>
    internal static int affix_jilie(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Laser)
        {
            if (atker.GetBuffNum(BuffID.affix_jilie) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Gas version of the affix_relie rule, keyed on affix_duwang.
    /// </summary>
    internal static int affix_duwang(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Gas)
        {
            if (atker.GetBuffNum(BuffID.affix_duwang) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Electricity version of the affix_relie rule, keyed on affix_pili.
    /// </summary>
    internal static int affix_pili(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Electricity)
        {
            if (atker.GetBuffNum(BuffID.affix_pili) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Sound version of the affix_relie rule, keyed on affix_zhener.
    /// </summary>
    internal static int affix_zhener(int damage, Battler atker, DamageType damageType, DamageType damageTypeOrigin)
    {
        if (damage > 0 && atker != null && damageType == DamageType.Sound)
        {
            if (atker.GetBuffNum(BuffID.affix_zhener) != null)
            {
                if (damageTypeOrigin == damageType)
                {
                    damage = (int)(damage * 1.5f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Cuts damage to the defender by 10% for every remaining turn of its damageResist buff, so
    /// turnLeft 3 leaves 70%. Player battlers with tankStat are excluded; player actors without it
    /// and every non-player defender are covered. The factor has no lower bound here, so 10 or more
    /// remaining turns bring it to zero or below.
    /// </summary>
    internal static int damageResist(int damage, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            BuffInstance buffNum = defer.GetBuffNum(BuffID.damageResist);
            if (buffNum != null)
            {
                if (defer.battlerTeam == BattlerTeam.Player)
                {
                    if (defer.tankStat == null)
                    {
                        damage = (int)(damage * (1 - 0.1f * buffNum.turnLeft));
                    }
                }
                else
                {
                    damage = (int)(damage * (1 - 0.1f * buffNum.turnLeft));
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Fixed -0.25 modifier while affix_shuangdan is present.
    /// </summary>
    internal static float affix_shuangdan(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.affix_shuangdan) != null)
        {
            return -0.25f;
        }
        return 0;
    }
    /// <summary>
    /// Heals a player-team battler that has affix_yiliao and has killed at least one target this
    /// big turn, by intensity percent of max HP with a minimum of 1. Max HP 320 at intensity 5
    /// heals 16. The broadcast amount is the actual HP change, so if OnAddHp adds less than
    /// requested, the smaller figure is what gets sent.
    /// </summary>
    internal static void affix_yiliao(Battler checkone)
    {
        BuffInstance buffNum = checkone.GetBuffNum(BuffID.affix_yiliao);
        if (buffNum != null)
        {
            if (checkone.killNumThisBigTurn > 0)
            {
                if (checkone.battlerTeam == BattlerTeam.Player)
                {
                    // Truncation can give 0 for a small max HP or intensity; the next check raises
                    // that to 1.
                    int addhp = (int)(checkone.actorStat.GetHpMax() * buffNum.intensity * 0.01f);
                    if (addhp <= 0)
                    {
                        addhp = 1;
                    }
                    int lastHp = checkone.actorStat.hp;
                    checkone.actorStat.OnAddHp(addhp);
                    TeamBattleClient.BroadcastHeal(checkone, checkone.actorStat.hp, checkone.actorStat.hp - lastHp);
                    // The bottom menu is refreshed after the broadcast so the displayed HP matches
                    // the new value.
                    BattleMenuPanel.GetInstance().RefreshBottom();
                }
            }
        }
    }
    /// <summary>
    /// Heals a player-team battler that has qianshuimujing by a flat 10% of max HP, with a minimum
    /// of 1, but only if it caused no damage this big turn. Reading actorStat means the battler
    /// must have one.
    /// </summary>
    internal static void qianshuimujing(Battler checkone)
    {
        if (checkone.GetBuffNum(BuffID.qianshuimujing) != null)
        {
            if (checkone.causeDamageThisBigTurn == 0)
            {
                if (checkone.battlerTeam == BattlerTeam.Player)
                {
                    int addhp = (int)(checkone.actorStat.GetHpMax() * 0.1f);
                    if (addhp <= 0)
                    {
                        addhp = 1;
                    }
                    int lastHp = checkone.actorStat.hp;
                    checkone.actorStat.OnAddHp(addhp);
                    TeamBattleClient.BroadcastHeal(checkone, checkone.actorStat.hp, checkone.actorStat.hp - lastHp);
                    BattleMenuPanel.GetInstance().RefreshBottom();
                }
            }
        }
    }
    /// <summary>
    /// Same heal as affix_yiliao without the kill requirement, so every call heals the battler
    /// while it holds the buff.
    /// </summary>
    internal static void affix_yiliao2(Battler checkone)
    {
        BuffInstance buffNum = checkone.GetBuffNum(BuffID.affix_yiliao);
        if (buffNum != null)
        {
            if (checkone.battlerTeam == BattlerTeam.Player)
            {
                int addhp = (int)(checkone.actorStat.GetHpMax() * buffNum.intensity * 0.01f);
                if (addhp <= 0)
                {
                    addhp = 1;
                }
                int lastHp = checkone.actorStat.hp;
                checkone.actorStat.OnAddHp(addhp);
                TeamBattleClient.BroadcastHeal(checkone, checkone.actorStat.hp, checkone.actorStat.hp - lastHp);
                BattleMenuPanel.GetInstance().RefreshBottom();
            }
        }
    }
    /// <summary>
    /// With a chance of 30% plus 5% per intensity point, cuts the defence value to 40%; intensity 4
    /// gives a 50% chance. The roll happens only for positive defence and a non-null attacker
    /// holding affix_wangqie.
    /// </summary>
    internal static int affix_wangqie(int def, Battler atker, Battler defer)
    {
        if (def > 0 && atker != null)
        {
            BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_wangqie);
            if (buffNum != null)
            {
                float rate = 0.3f + 0.05f * buffNum.intensity;
                if (UnityEngine.Random.Range(0, 1f) < rate)
                {
                    def = (int)(def * 0.4f);
                }
            }
        }
        return def;
    }
    /// <summary>
    /// Runs every configured proc affix the attacker holds, in the order of AffixProc.All, each
    /// rolling against AffixProc.RateOf for its intensity. Each entry works on the damage left by
    /// the previous one, so list order affects the result.
    /// </summary>
    internal static int affixProc(int damage, Battler atker, Battler defer, DamageInput di)
    {
        if (damage <= 0 || atker == null)
        {
            return damage;
        }
        IList<AffixProcCfg> list = AffixProc.All;
        for (int i = 0; i < list.Count; i++)
        {
            AffixProcCfg cfg = list[i];
            // Entries that are null or lack an id are skipped without rolling.
            if (cfg == null || string.IsNullOrEmpty(cfg.id))
            {
                continue;
            }
            BuffInstance bi = atker.GetBuffNum(cfg.id);
            if (bi == null)
            {
                continue;
            }
            float rate = AffixProc.RateOf(cfg, bi.intensity);
            if (UnityEngine.Random.Range(0f, 1f) < rate)
            {
                // On success, a multiplier of 0 or less, or exactly 1, is ignored and the damage
                // stays as it was.
                if (cfg.procDamageMult > 0f && cfg.procDamageMult != 1f)
                {
                    damage = (int)(damage * cfg.procDamageMult);
                }
                UnityEngine.Debug.Log("[AffixProc] " + cfg.id + " 触发（善）：率 " + rate.ToString("0.###") + "、星数 " + bi.intensity + "、伤害 → " + damage);
            }
            else
            {
                // A failed roll with failHealTargetPct set queues a heal of that share of the
                // current damage on di.healTargetPending, then zeroes the damage. Later entries
                // still roll, but they work on 0, so they neither scale damage nor add any heal.
                if (cfg.failHealTargetPct > 0f)
                {
                    int healAmount = (int)(damage * cfg.failHealTargetPct);
                    // Without a DamageInput the heal amount is still computed and logged, but it
                    // is not stored anywhere.
                    if (di != null)
                    {
                        di.healTargetPending += healAmount;
                    }
                    UnityEngine.Debug.Log("[AffixProc] " + cfg.id + " 未触发（恶）：率 " + rate.ToString("0.###") + "、星数 " + bi.intensity + "、伤害归零、给 " + (defer != null ? defer.GetBattlerName() : "?") + " 回复 " + healAmount);
                    damage = 0;
                }
                else if (cfg.failDamageMult >= 0f && cfg.failDamageMult != 1f)
                {
                    // The else-if admits a fail multiplier of 0, unlike the success branch, so a
                    // failed roll can zero the damage without queuing a heal.
                    damage = (int)(damage * cfg.failDamageMult);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Rolls a single global chance from BattleTuning.ZhongzhanProcRate for an attacker holding
    /// affix_zhongzhan. The buff's intensity does not affect the rate, and a rate of 0 or less
    /// disables the roll.
    /// </summary>
    internal static bool rollZhongzhan(Battler atker)
    {
        float rate = BattleTuning.ZhongzhanProcRate;
        if (atker == null || rate <= 0f)
        {
            return false;
        }
        if (atker.GetBuffNum(BuffID.affix_zhongzhan) == null)
        {
            return false;
        }
        return UnityEngine.Random.Range(0f, 1f) < rate;
    }
    /// <summary>
    /// For a living enemy with the wanbahua buff, rerolls the buff's intensity, shows the new count
    /// and waits 0.5 seconds before onfinish. Players, dead enemies and enemies without the buff go
    /// straight to onfinish.
    /// </summary>
    internal static void wanbahua(Battler checkone, UnityAction onfinish)
    {
        if (checkone.battlerTeam == BattlerTeam.Enemy && checkone.enemyHp > 0)
        {
            BuffInstance buffNum = checkone.GetBuff(BuffID.wanbahua);
            if (buffNum != null)
            {
                // The integer overload of Random.Range excludes its upper bound, so intensity
                // becomes 1 to 4.
                buffNum.intensity = UnityEngine.Random.Range(1, 5);
                BattleMsgPanel.GetInstance().Open("霸王花有" + buffNum.intensity + "根触手在蠢蠢欲动！", BattleManager.GetClearFlag(), () =>
                {
                    BattleManager.GetInstance().WaitCommon(0.5f, () =>
                    {
                        onfinish();
                    });
                }, false);
            }
            else
            {
                onfinish();
            }
        }
        else
        {
            onfinish();
        }
    }
    /// <summary>
    /// Replaces the action count with the intensity rolled by wanbahua, so the enemy acts as many
    /// times as the roll gave; without the buff the incoming count is kept.
    /// </summary>
    internal static int wanbahua2(int actionTimersLeft, Battler battler)
    {
        BuffInstance buffNum = battler.GetBuff(BuffID.wanbahua);
        if (buffNum != null)
        {
            return buffNum.intensity;
        }
        return actionTimersLeft;
    }
    /// <summary>
    /// Lowers damage to a wanbahua defender by 20% for each of the 4 slots its intensity leaves
    /// unfilled: intensity 1 takes 40% of the damage, intensity 4 takes all of it.
    /// </summary>
    internal static int wanbahua3(int damage, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            BuffInstance buffNum = defer.GetBuffNum(BuffID.wanbahua);
            if (buffNum != null)
            {
                int lefthead = 4 - buffNum.intensity;
                damage = (int)(damage * (1 - 0.2f * lefthead));
            }
        }
        return damage;
    }
    /// <summary>
    /// Counts the living children named "Waren" under EnemyGroup and stores that count as the
    /// attacker's shuigui intensity, which shuigui2 turns into a bonus. Every child with that name
    /// is flagged isSummon, whether dead or alive.
    /// </summary>
    internal static void shuigui(Battler atker)
    {
        BuffInstance buffNum = atker.GetBuffNum(BuffID.shuigui);
        if (buffNum == null)
        {
            return;
        }
        Transform enemyGroup = BattleManager.GetInstance().battlerParent.transform.Find("EnemyGroup");
        int count = 0;
        foreach (Transform item in enemyGroup)
        {
            if (item.name.Equals("Waren"))
            {
                // Each matching child must carry a Battler component, since the result is used
                // without a null check.
                Battler checkone = item.GetComponent<Battler>();
                checkone.isSummon = true;
                if (checkone.enemyHp > 0)
                {
                    count++;
                }
            }
        }
        buffNum.intensity = count;
    }
    /// <summary>
    /// 15% per living "Waren" counted by shuigui, so 2 of them give 0.3.
    /// </summary>
    internal static float shuigui2(Battler battler)
    {
        BuffInstance buffNum = battler.GetBuffNum(BuffID.shuigui);
        if (buffNum != null)
        {
            return buffNum.intensity * 15 / 100f;
        }
        return 0;
    }
    /// <summary>
    /// Fixed 0.5 bonus while usingTiedan is present.
    /// </summary>
    internal static float usingTiedan(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.usingTiedan) != null)
        {
            return 0.5f;
        }
        return 0;
    }
    /// <summary>
    /// Lowers the defender's defence by 10% per zhongGangdan intensity point, so intensity 3 leaves
    /// about 70%.
    /// </summary>
    internal static int zhongGangdan(int def, Battler atker, Battler defer)
    {
        if (def > 0)
        {
            BuffInstance buffNum = defer.GetBuffNum(BuffID.zhongGangdan);
            if (buffNum != null)
            {
                def = (int)(def * (1 - buffNum.intensity * 0.1f));
            }
        }
        return def;
    }
    /// <summary>
    /// Returns 5 when the command has a user, the defender has InTheSky, and the command's item is
    /// a close-range weapon. Commands without a user or item, and ranged items, give 0. The item id
    /// must resolve in itemDataDic.
    /// </summary>
    internal static float InTheSky(BattleCommand bc, Battler defer)
    {
        if (bc.user != null)
        {
            if (defer.GetBuffNum(BuffID.InTheSky) != null)
            {
                if (bc.itemInstance != null)
                {
                    if (DataUtil.itemDataDic[bc.itemInstance.id].weaponDistanceType == WeaponDestanceType.Close)
                    {
                        return 5;
                    }
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Doubles max HP while legend_xuexing is present. The four legend methods that follow apply
    /// the same doubling to defence, attack, a generic value and the action count.
    /// </summary>
    internal static int legend_xuexing(Battler battler, int hpmax)
    {
        if (battler.GetBuffNum(BuffID.legend_xuexing) != null)
        {
            return hpmax * 2;
        }
        return hpmax;
    }
    internal static int legend_tiegu(Battler battler, int def)
    {
        if (battler.GetBuffNum(BuffID.legend_tiegu) != null)
        {
            return def * 2;
        }
        return def;
    }
    internal static int legend_pohuai(Battler battler, int atk)
    {
        if (battler.GetBuffNum(BuffID.legend_pohuai) != null)
        {
            return atk * 2;
        }
        return atk;
    }
    internal static int legend_gaosu(Battler battler, int value)
    {
        if (battler.GetBuffNum(BuffID.legend_gaosu) != null)
        {
            return value * 2;
        }
        return value;
    }
    /// <summary>
    /// The count comes first and the battler second, matching wanbahua2 rather than legend_gaosu.
    /// </summary>
    internal static int legend_gaosu2(int actionTimersLeft, Battler battler)
    {
        if (battler.GetBuffNum(BuffID.legend_gaosu) != null)
        {
            return actionTimersLeft * 2;
        }
        return actionTimersLeft;
    }
    /// <summary>
    /// For an attacker with affix_zhennv whose command uses an item on an enemy, rolls 30% plus 5%
    /// per intensity point. On success it adds the smaller of 10% of the enemy's max HP and twice
    /// the item's value: 1000 HP and value 40 add 80. There is no damage check, so the bonus is
    /// added even to zero damage, and atker must be non-null.
    /// </summary>
    internal static int affix_zhennv(int damage, Battler atker, Battler defer, BattleCommand bc)
    {
        BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_zhennv);
        if (buffNum != null)
        {
            if (bc != null)
            {
                if (bc.itemInstance != null)
                {
                    if (defer.battlerTeam == BattlerTeam.Enemy)
                    {
                        float rate = 0.3f + 0.05f * buffNum.intensity;
                        if (UnityEngine.Random.Range(0, 1f) < rate)
                        {
                            int tenPercentOfHpMax = (int)(defer.GetHpMax() * 0.1f);
                            int valueX2 = DataUtil.itemDataDic[bc.itemInstance.id].value * 2;
                            return damage + Math.Min(tenPercentOfHpMax, valueX2);
                        }
                    }
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Adds 0.1% per intensity point for every whole percent of HP the attacker has lost this
    /// battle; 50% lost at intensity 2 gives about 0.1.
    /// </summary>
    internal static float affix_zhenhun(Battler atker)
    {
        BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_zhenhun);
        if (buffNum != null)
        {
            int percent = (int)(atker.GetHpLoseRateForThisBattle() / 0.01f);
            return buffNum.intensity * 0.001f * percent;
        }
        return 0;
    }
    /// <summary>
    /// On a 30% roll, multiplies damage by a random factor from 1 to 1 + affixNum/3; for example, up to
    /// 2x with 3 affixes.
    /// </summary>
    internal static int affix_chaohui(int damage, Battler atker)
    {
        // The affix count comes from GetComputerAffixNumById, and the multiplier is drawn with the
        // float overload, whose range includes both ends.
        int affixNum = atker.GetComputerAffixNumById(BuffID.affix_chaohui);
        if (affixNum > 0 && UnityEngine.Random.Range(0f, 1f) < 0.3f)
        {
            float maxRate = 1 + affixNum / 3f;
            float rate = UnityEngine.Random.Range(1f, maxRate);
            return (int)(damage * rate);
        }
        return damage;
    }
    /// <summary>
    /// Cuts the defender's defence by its ningsong intensity taken as a percentage, so intensity 30
    /// leaves 70%.
    /// </summary>
    internal static int ningsong(int def, Battler atker, Battler defer)
    {
        if (def > 0)
        {
            BuffInstance buffNum = defer.GetBuffNum(BuffID.ningsong);
            if (buffNum != null)
            {
                float rate = (100 - buffNum.intensity) / 100f;
                def = (int)(def * rate);
            }
        }
        return def;
    }
    /// <summary>
    /// When the command uses a TankSecond item and the attacker has affix_saoshe affixes, adds to
    /// the affix_saoshe buff with the affix count as intensity, then raises damage by the buff's
    /// intensity percent. The buff is read back after the add, so the bonus uses whatever intensity
    /// it holds after this call. bc must be non-null.
    /// </summary>
    internal static int affix_saoshe(int damage, BattleCommand bc, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            if (atker != null)
            {
                if (bc.itemInstance != null && bc.itemInstance.itemType == ItemType.TankSecond)
                {
                    int affixNum = atker.GetComputerAffixNumById(BuffID.affix_saoshe);
                    if (affixNum > 0)
                    {
                        atker.AddBuffWithIntensity(BuffID.affix_saoshe, 1, affixNum);
                        BuffInstance buffNum = atker.GetBuffNum(BuffID.affix_saoshe);
                        if (buffNum != null)
                        {
                            float rate = buffNum.intensity / 100f;
                            damage = (int)(damage * (1 + rate));
                        }
                    }
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// While affix_jichou stacks remain, consumes one and returns 1; affix_jichou2 is what grants
    /// the stacks.
    /// </summary>
    internal static float affix_jichou(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.affix_jichou) != null)
        {
            battler.ReduceBuff(BuffID.affix_jichou, 1);
            return 1f;
        }
        return 0;
    }
    /// <summary>
    /// One-shot version: the whole legend_jichou buff is removed on the first read, which returns
    /// 1.
    /// </summary>
    internal static float legend_jichou(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.legend_jichou) != null)
        {
            battler.RemoveBuff(BuffID.legend_jichou);
            return 1f;
        }
        return 0;
    }
    /// <summary>
    /// Gives the defender affix_jichou stacks equal to its affix count, which affix_jichou then
    /// spends one per read.
    /// </summary>
    internal static void affix_jichou2(Battler defer)
    {
        int affixNum = defer.GetComputerAffixNumById(BuffID.affix_jichou);
        if (affixNum > 0)
        {
            defer.AddBuffSimple(BuffID.affix_jichou, affixNum);
        }
    }
    /// <summary>
    /// Only an enemy whose legendAffixId matches legend_jichou gets a one-intensity legend_jichou
    /// buff, which legend_jichou removes on its next read.
    /// </summary>
    internal static void legend_jichou2(Battler defer)
    {
        if (defer.battlerTeam == BattlerTeam.Enemy && BuffID.legend_jichou.Equals(defer.legendAffixId))
        {
            defer.AddBuffWithIntensity(BuffID.legend_jichou, 1, 1);
        }
    }
    /// <summary>
    /// Player actors without tankStat that hold bahuajia take 80% of the damage; there is no damage
    /// check, so negative input is scaled too.
    /// </summary>
    internal static int bahuajia(int damage, Battler defer)
    {
        if (defer.battlerTeam == BattlerTeam.Player)
        {
            if (defer.tankStat == null)
            {
                if (defer.GetBuffNum(BuffID.bahuajia) != null)
                {
                    return (int)(damage * 0.8f);
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Adds 30% to positive damage from an affix_yuqiang attacker against Monster-type enemies. The
    /// actorStat == null test restricts this to enemies that are not actors, and such enemies must
    /// have enemyConfig set.
    /// </summary>
    internal static int affix_yuqiang(int damage, Battler atker, Battler defer)
    {
        if (damage > 0 && atker != null)
        {
            if (atker.GetBuffNum(BuffID.affix_yuqiang) != null)
            {
                if (defer.battlerTeam == BattlerTeam.Enemy && defer.actorStat == null)
                {
                    if (defer.enemyConfig.battlerType == BattlerType.Monster)
                    {
                        return (int)(damage * 1.3f);
                    }
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Returns 5 when the defender has UnderTheGround and the command has a user; unlike InTheSky,
    /// the item and its range do not matter.
    /// </summary>
    internal static float UnderTheGround(BattleCommand bc, Battler defer)
    {
        if (bc.user != null)
        {
            if (defer.GetBuffNum(BuffID.UnderTheGround) != null)
            {
                return 5;
            }
        }
        return 0;
    }
    /// <summary>
    /// Multiplies attack by twice the atkUp intensity, so intensity 1 doubles it and intensity 3
    /// gives six times; an intensity of 0 would give 0.
    /// </summary>
    internal static int atkUp(Battler battler, int atk)
    {
        BuffInstance buffNum = battler.GetBuffNum(BuffID.atkUp);
        if (buffNum != null)
        {
            return atk * buffNum.intensity * 2;
        }
        return atk;
    }
    /// <summary>
    /// Additive form instead of atkUp: 10% per intensity point, so intensity 5 gives about 1.5
    /// times.
    /// </summary>
    internal static int atkUp2(Battler battler, int atk)
    {
        BuffInstance buffNum = battler.GetBuffNum(BuffID.atkUp2);
        if (buffNum != null)
        {
            float rate = 1 + 0.1f * buffNum.intensity;
            return (int)(atk * rate);
        }
        return atk;
    }
    /// <summary>
    /// Fixed 0.05 bonus while shajiaoshoutao is present.
    /// </summary>
    internal static float shajiaoshoutao(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.shajiaoshoutao) != null)
        {
            return 0.05f;
        }
        return 0;
    }
    /// <summary>
    /// An attacker with shajiaoBlade gives a Monster-type enemy one liuxue stack on each call,
    /// which liuxue turns into damage.
    /// </summary>
    internal static void shajiaoBlade(Battler atker, Battler defer)
    {
        if (atker.GetBuffNum(BuffID.shajiaoBlade) != null)
        {
            if (defer.battlerTeam == BattlerTeam.Enemy && defer.actorStat == null)
            {
                if (defer.enemyConfig.battlerType == BattlerType.Monster)
                {
                    defer.AddBuffSimple(BuffID.liuxue, 1);
                }
            }
        }
    }
    /// <summary>
    /// Bleed tick: deals 5% of max HP, at least 1, as Normal damage with no attacker, then runs
    /// OnTirggerBuff and onfinish; max HP 300 gives 15. This one takes a System.Action callback
    /// rather than UnityAction.
    /// </summary>
    internal static void liuxue(Battler battler, Action onfinish)
    {
        BuffInstance bi = battler.GetBuffNum(BuffID.liuxue);
        if (bi != null)
        {
            int damage = (int)(battler.GetHpMax() * 0.05f);
            damage = Math.Max(1, damage);
            BattleMsgPanel.GetInstance().Open(string.Format("{0}血流不止", battler.GetBattlerName()), BattleManager.GetClearFlag(), () =>
            {
                BattleManager.GetInstance().ApplyDamageCommon(new DamageInput(damage, null, battler, DamageType.Normal), () =>
                {
                    battler.OnTirggerBuff(bi, () =>
                    {
                        onfinish.Invoke();
                    });
                }, false);
            }, false);
        }
        else
        {
            onfinish.Invoke();
        }
    }
    /// <summary>
    /// For a player attacker with the jiang buff, looks up the first number of skill "soldier_0002"
    /// at a level equal to the buff's intensity and raises damage by that percentage, so 40 gives
    /// 1.4 times. The buff is then removed, so only one hit is boosted.
    /// </summary>
    internal static int jiang(int damage, Battler atker)
    {
        if (damage > 0)
        {
            if (atker != null)
            {
                if (atker.battlerTeam == BattlerTeam.Player)
                {
                    BuffInstance buffNum = atker.GetBuffNum(BuffID.jiang);
                    if (buffNum != null)
                    {
                        I_Number skill_jiang = DataUtil.skillConfigDic["soldier_0002"].gameObject.GetComponent<I_Number>();
                        int number = skill_jiang.GetNumber(buffNum.intensity)[0];
                        float rate = 1 + number / 100f;
                        damage = (int)(damage * rate);
                        atker.RemoveBuff(BuffID.jiang);
                    }
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Fixed -0.5 modifier while hitDown is present; dadengtoukui is what applies that buff.
    /// </summary>
    internal static float hitDown(Battler battler)
    {
        if (battler.GetBuffNum(BuffID.hitDown) != null)
        {
            return -0.5f;
        }
        return 0;
    }
    /// <summary>
    /// When an attacker with dadengtoukui uses a command whose original weapon range was Close
    /// against a Monster enemy, applies hitDown with the values 2 and 2. The range is read from
    /// bc.originDistanceType, so bc must be non-null.
    /// </summary>
    internal static void dadengtoukui(Battler atker, Battler defer, BattleCommand bc)
    {
        if (defer != null)
        {
            if (atker != null)
            {
                if (atker.GetBuffNum(BuffID.dadengtoukui) != null)
                {
                    if (bc.originDistanceType == WeaponDestanceType.Close)
                    {
                        if (defer.battlerTeam == BattlerTeam.Enemy && defer.actorStat == null)
                        {
                            if (defer.enemyConfig.battlerType == BattlerType.Monster)
                            {
                                defer.AddBuffWithIntensity(BuffID.hitDown, 2, 2);
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// For item am_0003 the damage is split across the command's targets with integer division, so
    /// 100 over 3 targets gives 33 each.
    /// </summary>
    internal static int liudan(int damage, BattleCommand bc)
    {
        if (bc != null)
        {
            if (bc.itemInstance != null)
            {
                if (bc.itemInstance.id.Equals("am_0003"))
                {
                    damage = damage / bc.targets.Count;
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Scales by the item's damageFixRate whenever the command has an item, whatever the damage's
    /// sign.
    /// </summary>
    internal static int damageFix(int damage, BattleCommand bc)
    {
        if (bc != null)
        {
            if (bc.itemInstance != null)
            {
                ItemData itemData = DataUtil.itemDataDic[bc.itemInstance.id];
                damage = (int)(damage * itemData.damageFixRate);
            }
        }
        return damage;
    }
    /// <summary>
    /// A sleeping defender takes double positive damage once. The sleep buff is removed and beituxi
    /// applied in the same step, so the next hit is normal.
    /// </summary>
    internal static int sleep(int damage, Battler defer)
    {
        if (damage > 0)
        {
            if (defer.GetBuffNum(BuffID.sleep) != null)
            {
                damage = damage * 2;
                defer.AddBuffWithIntensity(BuffID.beituxi, 1, 1);
                defer.RemoveBuff(BuffID.sleep);
            }
        }
        return damage;
    }
    /// <summary>
    /// Each call extends the defender's jiakechong buff by one turn.
    /// </summary>
    internal static void jiakechong(Battler defer)
    {
        BuffInstance buffNum = defer.GetBuffNum(BuffID.jiakechong);
        if (buffNum != null)
        {
            buffNum.turnLeft++;
        }
    }
    /// <summary>
    /// Gives other player tank battlers with affix_xietong a chance to join a player-issued attack
    /// on an enemy. A battler that joins gets a free shot with its first tank weapon, queued at the
    /// front of the command queue.
    /// </summary>
    internal static void affix_xietong(BattleCommand battleCommand)
    {
        Battler checkone = battleCommand.user;
        // Only commands set by the player pass this check. The extra commands created below have
        // isPlayerSet cleared, so a joined attack cannot itself trigger another round of joining.
        if (!battleCommand.isPlayerSet)
        {
            return;
        }
        if (checkone.battlerTeam != BattlerTeam.Player)
        {
            return;
        }
        // The first target decides the side: if it is on the player team, nobody joins.
        if (battleCommand.targets == null || battleCommand.targets.Count == 0 || battleCommand.targets[0].battlerTeam == BattlerTeam.Player)
        {
            return;
        }
        foreach (Battler battler in BattleManager.GetInstance().battlers)
        {
            if (battler == checkone)
            {
                continue;
            }
            if (battler.battlerTeam != checkone.battlerTeam)
            {
                continue;
            }
            if (battler.tankStat == null)
            {
                continue;
            }
            // xietongFlag marks a battler that has already joined. It stays until
            // ClearOnBattlerTurnEnd, limiting each battler to one joined attack in that span.
            if (battler.GetBuffNum(BuffID.xietongFlag) != null)
            {
                continue;
            }
            int affixNum = battler.GetComputerAffixNumById(BuffID.affix_xietong);
            if (affixNum != 0)
            {
                // The chance is 20% plus 3% per affix, so 5 affixes give 35%; the integer product
                // is divided by 100f.
                float rate = 0.2f + affixNum * 3 / 100f;
                if (UnityEngine.Random.Range(0, 1f) < rate)
                {
                    // The flag is set right after a successful roll, before the weapon or
                    // usability checks, so a battler whose command cannot be built still counts as
                    // having joined.
                    battler.AddBuff(BuffID.xietongFlag, 1, 1);
                    (ItemInstance, int) firstTankWeaponItemInstance = battler.tankStat.GetFirstTankWeaponItemInstance();
                    if (firstTankWeaponItemInstance.Item1 != null)
                    {
                        BattleCommand newBC = BattleCommand.NewForTankWeapon(battler, firstTankWeaponItemInstance.Item1, firstTankWeaponItemInstance.Item2);
                        newBC.isPlayerSet = false;
                        // CheckCanUse(false) decides whether the weapon can fire now; if not,
                        // nothing is queued.
                        if (newBC.CheckCanUse(false))
                        {
                            // Targets come from GetRandomTargetsForBC with the original first
                            // target passed in. The command is queued only inside its callback,
                            // after the targets are set.
                            ActionUtil.GetRandomTargetsForBC(newBC, rlist =>
                            {
                                newBC.targets = rlist;
                                BattleManager.GetInstance().OnAddBattleCommandToFirst(battler, newBC);
                            }, battleCommand.targets[0]);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Removes xietongFlag and fanjiFlag from every battler, re-enabling one joined attack and one
    /// counter per battler; without this call each battler can do each at most once.
    /// </summary>
    internal static void ClearOnBattlerTurnEnd()
    {
        foreach (Battler battler in BattleManager.GetInstance().battlers)
        {
            battler.RemoveBuff(BuffID.xietongFlag);
            battler.RemoveBuff(BuffID.fanjiFlag);
        }
    }
    internal static void affix_fanji(Battler atker, Battler defer)
    {
        // The method continues only when a player is hit by an enemy.
        if (defer.battlerTeam != BattlerTeam.Player || atker.battlerTeam != BattlerTeam.Enemy)
        {
            return;
        }
        // Only player battlers with tankStat can counter, and fanjiFlag limits each of them to one
        // counter until ClearOnBattlerTurnEnd.
        if (defer.tankStat == null)
        {
            return;
        }
        if (defer.GetBuffNum(BuffID.fanjiFlag) != null)
        {
            return;
        }
        int affixNum = defer.GetComputerAffixNumById(BuffID.affix_fanji);
        if (affixNum == 0)
        {
            return;
        }
        // Same chance as affix_xietong: 20% plus 3% per affix, so 3 affixes give 29%.
        float rate = 0.2f + affixNum * 3 / 100f;
        if (UnityEngine.Random.Range(0, 1f) < rate)
        {
            // As in affix_xietong, the flag is set before the weapon and usability checks, so a
            // failed build still uses up the counter.
            defer.AddBuff(BuffID.fanjiFlag, 1, 1);
            (ItemInstance, int) firstTankWeaponItemInstance = defer.tankStat.GetFirstTankWeaponItemInstance();
            if (firstTankWeaponItemInstance.Item1 != null)
            {
                BattleCommand newBC = BattleCommand.NewForTankWeapon(defer, firstTankWeaponItemInstance.Item1, firstTankWeaponItemInstance.Item2);
                newBC.isPlayerSet = false;
                if (newBC.CheckCanUse(false))
                {
                    // The attacker who triggered the counter is passed to GetRandomTargetsForBC,
                    // and the counter command goes to the front of the queue.
                    ActionUtil.GetRandomTargetsForBC(newBC, rlist =>
                    {
                        newBC.targets = rlist;
                        BattleManager.GetInstance().OnAddBattleCommandToFirst(defer, newBC);
                    }, atker);
                }
            }
        }
    }
    /// <summary>
    /// Takes the defender before the attacker, unlike most modifiers here. Multiplies positive
    /// damage by the attacker's bashouluanwu intensity against Tank and Mechanical enemies, so
    /// intensity 1 leaves damage unchanged and 3 triples it.
    /// </summary>
    internal static int banshouluanwu(int damage, Battler defer, Battler atker)
    {
        if (damage > 0)
        {
            BuffInstance buffNum = atker.GetBuffNum(BuffID.bashouluanwu);
            if (buffNum != null)
            {
                if (defer.battlerTeam == BattlerTeam.Enemy && defer.actorStat == null)
                {
                    if (defer.enemyConfig.battlerType == BattlerType.Tank || defer.enemyConfig.battlerType == BattlerType.Mechanical)
                    {
                        damage = damage * buffNum.intensity;
                    }
                }
            }
        }
        return damage;
    }
    /// <summary>
    /// Multiplies attack by the maxieer intensity, but only from intensity 2 up, so a single stack
    /// changes nothing.
    /// </summary>
    internal static int maxieer(Battler battler, int atk)
    {
        BuffInstance buff = battler.GetBuffNum(BuffID.maxieer);
        if (buff != null && buff.intensity > 1)
        {
            return atk * buff.intensity;
        }
        return atk;
    }
    /// <summary>
    /// Defence counterpart of maxieer: from intensity 2 up, it adds 20% per point, so intensity 3
    /// gives 1.6 times.
    /// </summary>
    internal static int maxieer2(int def, Battler defer)
    {
        BuffInstance buff = defer.GetBuffNum(BuffID.maxieer);
        if (buff != null && buff.intensity > 1)
        {
            float rate = 1 + buff.intensity * 0.2f;
            return (int)(def * rate);
        }
        return def;
    }
    /// <summary>
    /// For a player attacker with zisekutou, adds 5% attack for each empty equipment slot from
    /// index 3 to the end of equiped; slots 0 to 2 are not counted. Two empty slots give about 1.1
    /// times.
    /// </summary>
    internal static int zisekutou(int atk, Battler atker)
    {
        if (atker.battlerTeam == BattlerTeam.Player)
        {
            if (atker.GetBuffNum(BuffID.zisekutou) != null)
            {
                int count = 0;
                for (int i = 3; i < atker.actorStat.equiped.Length; i++)
                {
                    if (atker.actorStat.equiped[i] == null)
                    {
                        count++;
                    }
                }
                float rate = 1 + count * 0.05f;
                return (int)(atk * rate);
            }
        }
        return atk;
    }
    /// <summary>
    /// Raises damage to player defenders based on the player's wealth. Each full 10000 gold and
    /// each full 1000 legend count one point; the sum is scaled by GoldDamageScale, capped by
    /// GoldDamageCapPct when that cap is positive, and applied as a percentage. For example, 25000
    /// gold and 3500 legend give 2 + 3 = 5 points, which with a scale of 1 means 5% more damage.
    /// </summary>
    internal static int damageGoldLegendFix(int damage, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            if (defer.battlerTeam == BattlerTeam.Player)
            {
                int gold = SaveManager.GetSavePlayer().gold / 10000;
                int legend = SaveManager.GetSavePlayer().legend / 1000;
                float bonus = (gold + legend) * BattleTuning.GoldDamageScale;
                if (BattleTuning.GoldDamageCapPct > 0f && bonus > BattleTuning.GoldDamageCapPct)
                {
                    bonus = BattleTuning.GoldDamageCapPct;
                }
                damage = (int)(damage * (1 + 0.01f * bonus));
            }
        }
        return damage;
    }
    internal static int damageFixByGameDifficulty(int damage, Battler atker, Battler defer)
    {
        if (damage > 0)
        {
            // Difficulty values other than 0, 2 and 3 leave the rate at 1.
            float rate = 1;
            int gameDifficulty = SaveManager.GetSavePlayer().gameDifficulty;
            if (atker != null)
            {
                if (atker.battlerTeam == BattlerTeam.Player)
                {
                    //简单+20%造成伤害
                    if (gameDifficulty == 0)
                    {
                        rate = 1.2f;
                    }
                    //困难-20%造成伤害
                    if (gameDifficulty == 2)
                    {
                        rate = 0.8f;
                    }
                    //恶魔-50%造成伤害
                    if (gameDifficulty == 3)
                    {
                        rate = 0.5f;
                    }
                }
            }
            // The defender branch runs after the attacker branch and overwrites rate, so when both
            // sides are on the player team the defender-side value is the one used.
            if (defer.battlerTeam == BattlerTeam.Player)
            {
                //简单-20%受到伤害
                if (gameDifficulty == 0)
                {
                    rate = 0.8f;
                }
                //困难+20%受到伤害
                if (gameDifficulty == 2)
                {
                    rate = 1.2f;
                }
                //恶魔+50%受到伤害
                if (gameDifficulty == 3)
                {
                    rate = 1.5f;
                }
            }
            damage = (int)(damage * rate);
        }
        return damage;
    }
    /// <summary>
    /// When a player deals positive non-Fire damage to an enemy, picks a random enemy under
    /// EnemyGroup that is dead and inactive and hands it to HandleSummon; if there is none, nothing
    /// happens. atker is read without a null check, so a real attacker is required.
    /// </summary>
    internal static void bianxingchong(DamageInput damageInput, Battler atker, Battler defer)
    {
        if (defer.battlerTeam == BattlerTeam.Enemy)
        {
            if (atker.battlerTeam == BattlerTeam.Player)
            {
                if (damageInput.type != DamageType.Fire)
                {
                    if (damageInput.damage > 0)
                    {
                        List<Battler> enemyList = new List<Battler>();
                        Transform enemyGroup = BattleManager.GetInstance().battlerParent.transform.Find("EnemyGroup");
                        foreach (Transform item in enemyGroup)
                        {
                            Battler enemy = item.GetComponent<Battler>();
                            // Both conditions must hold: HP of zero or less and inactive in the
                            // hierarchy.
                            if (enemy.enemyHp <= 0 && !enemy.gameObject.activeInHierarchy)
                            {
                                enemyList.Add(enemy);
                            }
                        }
                        if (enemyList.Count > 0)
                        {
                            // The integer overload's exclusive upper bound makes every index in
                            // the list reachable.
                            Battler summonEnemy = enemyList[UnityEngine.Random.Range(0, enemyList.Count)];
                            if (summonEnemy != null)
                            {
                                StringUtil.GetNameById(summonEnemy.id);
                                BattleManager.GetInstance().HandleSummon(summonEnemy);
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Lowers a player actor's acid rate by 0.2 when it has kangsuanmianju and no tankStat; no
    /// lower bound is applied here.
    /// </summary>
    internal static float kangsuanmianju(Battler defer, float zhongsuanRate)
    {
        if (defer.battlerTeam == BattlerTeam.Player)
        {
            if (defer.tankStat == null)
            {
                if (defer.GetBuffNum(BuffID.kangsuanmianju) != null)
                {
                    zhongsuanRate = zhongsuanRate - 0.2f;
                }
            }
        }
        return zhongsuanRate;
    }
    /// <summary>
    /// Doubles positive enemy damage to a player holding chongzhuang when that player has no
    /// tankStat or its tank's sp is exactly 0.
    /// </summary>
    internal static int chongzhuang(int damage, Battler atker, Battler defer)
    {
        if (damage > 0 && atker.battlerTeam == BattlerTeam.Enemy)
        {
            if (defer.battlerTeam == BattlerTeam.Player)
            {
                if (defer.GetBuffNum(BuffID.chongzhuang) != null)
                {
                    if (defer.tankStat == null || defer.tankStat.sp == 0)
                    {
                        damage = damage * 2;
                    }
                }
            }
        }
        return damage;
    }
}
