/*
 * Shared battle-action helpers for picking targets, showing a held weapon, playing melee swings
 * and settling damage. A melee attack runs in three steps. PlayerHoldWeaponNearAtk puts a weapon
 * sprite under the user. HandleNearAtk then starts a coroutine on the user that swings, queues one
 * DamageInput per target per swing into the static HandleNearAtkDamageInputList and destroys the
 * weapon. HandleNearAtkDamage afterwards drains that queue one entry at a time through
 * BattleManager.ApplyDamageCommon, starting each entry from the previous entry's callback. The
 * queue is shared static state, so draining settles whatever is in it at that moment.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 行动脚本共用的演出与结算：选目标、持武器、近身攻击、受击结算、buff 动画
/// </summary>
public static class ActionUtil
{
    /// <summary>近身攻击每一击排队的伤害，演出结束后由 HandleNearAtkDamage 依次结算</summary>
    internal static List<(Battler, DamageInput)> HandleNearAtkDamageInputList = new List<(Battler, DamageInput)>();

    /// <summary>
    /// 没有目标时按作用范围随机选：全体/自身取整组；其余取一个主目标（prefer 在场时优先），
    /// 扇形/圆形/贯穿再带上主目标身边 1.5 以内的单位。
    /// </summary>
    internal static void GetRandomTargetsForBC(BattleCommand bc, UnityAction<List<Battler>> onfinish, Battler prefer = null)
    {
        // FilterTargets drops null, inactive and dead units and duplicates, so every pool below
        // holds only live units.
        List<Battler> list = BattleCommand.FilterTargets(BattleManager.GetInstance().GetTargetListByRange(bc.user, bc.originRange));
        List<Battler> ret = new List<Battler>();
        // Whole-group ranges take the filtered pool unchanged, and ret becomes that same list
        // object.
        if (bc.originRange == AttackRange.AllEnemy || bc.originRange == AttackRange.AllFriend || bc.originRange == AttackRange.Self)
        {
            ret = list;
        }
        else if (list.Count > 0)
        {
            // The main target is prefer when it is still in the pool; otherwise it is picked
            // uniformly, because the int overload of Random.Range excludes its max and the index
            // runs 0..Count-1.
            Battler main = prefer != null && list.Contains(prefer) ? prefer : list[UnityEngine.Random.Range(0, list.Count)];
            ret.Add(main);
            // Splash ranges add every other unit within 1.5 world units of the main target. For
            // example, units at distances 1.2 and 1.6 give only the first. Single-target ranges
            // keep only the main target.
            if (bc.originRange == AttackRange.SectorEnemy || bc.originRange == AttackRange.CircleEnemy || bc.originRange == AttackRange.ThroughEnemy)
            {
                foreach (Battler b in list)
                {
                    if (b != main && Vector3.Distance(b.transform.position, main.transform.position) <= 1.5f)
                    {
                        ret.Add(b);
                    }
                }
            }
        }
        // The callback runs synchronously even with an empty result, which happens when the pool
        // is empty.
        onfinish(ret);
    }

    /// <summary>
    /// 战车武器的打击轮数不能超过剩余弹药能打的轮数（弹药为负 = 不限）
    /// </summary>
    internal static void FixOriginTimesByAmmoNum(BattleCommand bc)
    {
        // Only tank-weapon commands that carry an item instance are limited here.
        if (bc.originType != BattleCommanType.TankWeapon || bc.itemInstance == null) return;
        int ammoNum = bc.itemInstance.ammoNum;
        if (ammoNum < 0) return;
        // One round of ammo covers originTimesMod rounds, and a mod below 1 counts as 1. For
        // example, ammoNum 3 with mod 2 allows 6 rounds, while ammoNum 0 cuts originTimes to 0.
        int maxTimes = ammoNum * Mathf.Max(1, bc.originTimesMod);
        if (bc.originTimes > maxTimes)
        {
            bc.originTimes = maxTimes;
        }
    }

    /// <summary>
    /// 受击：音效，命中时闪白，然后交给 BattleManager 结算
    /// </summary>
    internal static void HandleDamageCommon(Battler atker, Battler target, AudioClip defAC, bool isFirst, DamageInput damageInput, UnityAction onfinish)
    {
        BattleManager bm = BattleManager.GetInstance();
        target.PlaySE(defAC);
        // A miss skips the white flash and settles at once. ApplyDamageCommon always receives
        // !isFirst as its third argument.
        if (damageInput.isMiss)
        {
            bm.ApplyDamageCommon(damageInput, onfinish, !isFirst);
            return;
        }
        // On a hit, settlement waits until the flash's callback.
        target.Flash(bm.whiteMatArr, () =>
        {
            bm.ApplyDamageCommon(damageInput, onfinish, !isFirst);
        });
    }

    /// <summary>
    /// 角色手里拿出武器：在角色下生成 holdWeapon，贴图和位置取武器配置（没有配置就是空的持有物）
    /// </summary>
    internal static BattleWeaponConfig PlayerHoldWeapon(string itemId, Battler user)
    {
        BattleWeaponConfig bwc = null;
        // bwc stays null when the id is empty, the item is unknown or its prefab has no
        // BattleWeaponConfig.
        if (!string.IsNullOrEmpty(itemId) && DataUtil.TryGetItemData(itemId, out var itemData) && itemData != null)
        {
            bwc = itemData.gameObject.GetComponent<BattleWeaponConfig>();
        }
        // The old weapon is hidden and detached before Destroy because Destroy is deferred to the
        // end of the frame. Without this, the Find in PlayerHoldWeaponNearAtk could return the old
        // object instead of the new one.
        Transform old = user.transform.Find("holdWeapon");
        if (old != null)
        {
            old.gameObject.SetActive(false);
            old.SetParent(null);
            Object.Destroy(old.gameObject);
        }
        GameObject weaponObj = new GameObject("holdWeapon");
        weaponObj.transform.SetParent(user.transform, false);
        weaponObj.transform.localPosition = bwc != null ? bwc.holdPos : Vector3.zero;
        SpriteRenderer sr = weaponObj.AddComponent<SpriteRenderer>();
        if (bwc != null && bwc.spriteArr != null && bwc.spriteArr.Length > 0)
        {
            sr.sprite = bwc.spriteArr[0];
        }
        return bwc;
    }

    /// <summary>
    /// 近身攻击持武器：同上，挥砍时武器画在角色前面
    /// </summary>
    internal static BattleWeaponConfig PlayerHoldWeaponNearAtk(string itemId, Battler user)
    {
        BattleWeaponConfig bwc = PlayerHoldWeapon(itemId, user);
        SpriteRenderer userSr = user.GetComponent<SpriteRenderer>();
        // This finds the child just created by PlayerHoldWeapon, which is now the only holdWeapon
        // under the user.
        SpriteRenderer sr = user.transform.Find("holdWeapon").GetComponent<SpriteRenderer>();
        // The weapon sorts one above the user's sprite so the swing is drawn in front of the body.
        sr.sortingOrder = (userSr != null ? userSr.sortingOrder : 0) + 1;
        return bwc;
    }

    /// <summary>
    /// 近身攻击演出：冲到 realv 挥出 times 次，每一击给每个目标排一份伤害并闪白，最后收起武器回到原位
    /// </summary>
    internal static void HandleNearAtk(int times, BattleCommand bc, AudioClip defAC, SpriteRenderer spriteRenderer, Sprite[] sprites, SpriteRenderer weaponSprite, BattleWeaponConfig weaponConfig, GameObject weaponObj, Vector3 startpos, Vector3 realv, Battler firstTarget, UnityAction onfinish)
    {
        // The method returns at once, and onfinish fires only after the coroutine's last swing.
        bc.user.StartCoroutine(HandleNearAtkCoroutine(times, bc, defAC, spriteRenderer, sprites, weaponSprite, weaponConfig, weaponObj, startpos, realv, firstTarget, onfinish));
    }

    private static IEnumerator HandleNearAtkCoroutine(int times, BattleCommand bc, AudioClip defAC, SpriteRenderer spriteRenderer, Sprite[] sprites, SpriteRenderer weaponSprite, BattleWeaponConfig weaponConfig, GameObject weaponObj, Vector3 startpos, Vector3 realv, Battler firstTarget, UnityAction onfinish)
    {
        Material[] whiteMatArr = BattleManager.GetInstance().whiteMatArr;
        // Swing frames need at least two weapon sprites: index 1 is the swing pose and index 0 is
        // the rest pose.
        bool hasSwing = weaponConfig != null && weaponConfig.spriteArr != null && weaponConfig.spriteArr.Length > 1;
        // Each round lasts 0.15 + 0.1 + 0.15 = 0.4 s, so 3 times take about 1.2 s.
        for (int i = 0; i < times; i++)
        {
            //挥出
            bc.user.transform.position = realv;
            if (sprites != null && sprites.Length > 1) spriteRenderer.sprite = sprites[1];
            if (hasSwing) weaponSprite.sprite = weaponConfig.spriteArr[1];
            yield return new WaitForSeconds(0.15f);

            // The hit sound plays once per swing at the first target, not once per target.
            firstTarget.PlaySE(defAC);
            foreach (Battler target in bc.targets)
            {
                // Damage is only queued here and is applied later by HandleNearAtkDamage. With 2
                // targets and 3 swings the queue gains 6 entries.
                HandleNearAtkDamageInputList.Add((target, new DamageInput(bc, target)));
                // whiteMatArr[1] is the flash material, and it is swapped back to whiteMatArr[0]
                // after 0.1 s.
                target.GetComponent<SpriteRenderer>().material = whiteMatArr[1];
            }
            yield return new WaitForSeconds(0.1f);
            foreach (Battler target in bc.targets)
            {
                target.GetComponent<SpriteRenderer>().material = whiteMatArr[0];
            }

            //收回
            bc.user.transform.position = startpos;
            if (sprites != null && sprites.Length > 0) spriteRenderer.sprite = sprites[0];
            if (hasSwing) weaponSprite.sprite = weaponConfig.spriteArr[0];
            yield return new WaitForSeconds(0.15f);
        }
        // The weapon is removed after the last swing and before onfinish.
        weaponObj.SetActive(false);
        Object.Destroy(weaponObj);
        onfinish();
    }

    /// <summary>
    /// 依次结算近身攻击排队的伤害；已死的目标跳过。第一份以 false、其余以 true 交给 ApplyDamageCommon。
    /// </summary>
    internal static void HandleNearAtkDamage(UnityAction onfinish, int handleIndex)
    {
        // An empty queue ends the recursion and reports completion.
        if (HandleNearAtkDamageInputList.Count == 0)
        {
            onfinish();
            return;
        }
        (Battler target, DamageInput damageInput) = HandleNearAtkDamageInputList[0];
        // Each entry leaves the queue before it is applied, so every step consumes exactly one
        // entry.
        HandleNearAtkDamageInputList.RemoveAt(0);
        // Targets killed by earlier entries are skipped, but handleIndex still advances.
        if (target.GetHp() > 0)
        {
            // The next entry starts only from this callback, which keeps settlement in queue
            // order. The first entry passes false and all later entries pass true.
            BattleManager.GetInstance().ApplyDamageCommon(damageInput, () =>
            {
                HandleNearAtkDamage(onfinish, handleIndex + 1);
            }, handleIndex != 0);
        }
        else
        {
            HandleNearAtkDamage(onfinish, handleIndex + 1);
        }
    }

    /// <summary>
    /// 在单位身上挂 buff 动画（Resources/Prefabs/BattleAnim/名字，没有预制体就挂一个同名空物体），buff 结束时按名字销毁
    /// </summary>
    internal static void CreateBuffAnimObj(Battler battler, string animObjName)
    {
        // When no prefab exists, an empty object with the same name still goes on the unit, so
        // removal by name works either way.
        GameObject prefab = Resources.Load<GameObject>("Prefabs/BattleAnim/" + animObjName);
        GameObject animObj = prefab != null ? Object.Instantiate(prefab) : new GameObject();
        animObj.name = animObjName;
        // The object is parented without keeping world position and zeroed, so it sits at the
        // unit's origin.
        animObj.transform.SetParent(battler.transform, false);
        animObj.transform.localPosition = Vector3.zero;
    }
}
