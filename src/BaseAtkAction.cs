/*
 * Runs one battle attack as a chain of callbacks: targets are resolved, the weapon is shown, a
 * message opens, then bc.originTimes hits are scheduled with staggered delays. Each hit builds a
 * DamageInput per target, spends ammo when needed and plays fire, fly and hit animations through
 * overridable hooks, queuing its pairs in templist. When the last hit's hit animation ends, the
 * held weapon is removed and HandleDamage drains templist one entry at a time before
 * onActionFinish. Overrides of the hooks must call their onfinish, or the sequence stops.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


/**
 * To add a new attack action, inherit from this and override the needed functions.
 */
public class BaseAtkAction : MonoBehaviour
{

    public bool holdWeapon;
    public bool needAmmo;
    public AudioClip atkAC;//攻击音效
    public AudioClip defAC;//受击音效
    protected BattleCommand bc;
    protected BattleWeaponConfig bwc;
    /// <summary>
    /// Each entry pairs a target with the DamageInput built at hit time; damage is applied only
    /// after the last hit, in queue order.
    /// </summary>
    protected List<(Battler, DamageInput)> templist;//防止多次执行HandleDamage函数时不知道伤害是哪个角色的

    // The last round finishes the animation and resolves the damage exactly once.
    private bool hasFinishAnim = false;

    protected Vector3 firepos;

    public void OnExcute(BattleCommand bc, UnityAction onActionFinish, UnityAction onCalcFirePos)
    {

        // Reset on each call so a reused component can finish again.
        hasFinishAnim = false;
        this.bc = bc;
        templist = new List<(Battler, DamageInput)>();
        HandleTargets(
            delegate ()
            {
                HandleHoldWeapon();//装备武器
                onCalcFirePos();
                string msg = HandleBattleMsg();
                BattleMsgPanel.GetInstance().Open(msg, true, delegate ()
                {
                    for (int i = 0; i < bc.originTimes; i++)
                    {
                        //这里每一轮打击逻辑
                        int index = i;
                        // With the default timing three hits fire at 0, 0.4 and 0.8 seconds.
                        float waitTime = GetWaitTime(i);
                        BattleManager.GetInstance().WaitCommon(waitTime, delegate ()
                        {
                            List<(Battler, DamageInput)> singleTimes = new List<(Battler, DamageInput)>();
                            foreach (Battler target in bc.targets)
                            {
                                singleTimes.Add((target, new DamageInput(bc, target)));
                            }

                            templist.AddRange(singleTimes);
                            bc.user.PlaySE(atkAC);//攻击音效

                            //每几轮打击消耗多少弹药
                            if (needAmmo && index % bc.originTimesMod == 0)
                            {
                                bc.itemInstance.ammoNum--;
                                // Sync the ammo cost to the other clients.
                                TeamBattleClient.BroadcastCost(bc.user, "Ammo", bc.itemInstance.id, bc.itemInstance.ammoNum, bc.holeIndex);
                            }

                            int tindex = 0;
                            HandleFireAnim(delegate () {   //开火动画 主要为枪口火焰
                                foreach ((Battler target, DamageInput damageInput) in singleTimes)
                                {

                                    HandleFlyAnim(target, delegate ()//飞行动画，子弹飞过去的动画(如果有)
                                    {

                                        // tindex is shared by the targets of one hit, so the
                                        // defence sound plays once per hit, on the first target in
                                        // bc.targets.
                                        if (tindex == 0)
                                        {
                                            bc.targets[0].PlaySE(defAC);
                                        }
                                        tindex++;

                                        HandleDefAnim(target, damageInput, delegate ()
                                        {//受击动画，角色被击中的动画
                                            // Only the last hit runs the cleanup and damage, and
                                            // the flag stops its other targets from running it a
                                            // second time.
                                            if (index + 1 >= bc.originTimes && !hasFinishAnim)
                                            {
                                                hasFinishAnim = true;
                                                if (holdWeapon)
                                                {
                                                    // Needs a child named holdWeapon on the user, or
                                                    // Find returns null and this line throws.
                                                    GameObject weaponObj = bc.user.transform.Find("holdWeapon").gameObject;
                                                    weaponObj.SetActive(false);
                                                    Destroy(weaponObj);
                                                }
                                                HandleDamage(delegate ()
                                                {
                                                    onActionFinish();
                                                }, 0);
                                            }
                                        });
                                    });
                                }
                            });

                        });
                    }

                });
            }
        );

    }

    public virtual float GetWaitTime(int i)
    {
        // Returns the delay in seconds before hit i starts.
        return 0.4f * i;
    }

    public virtual void HandleTargets(UnityAction onfinish)
    {
        //过滤目标
        bc.targets = BattleCommand.FilterTargets(bc.targets);

        //处理只有技能却没有目标
        //需要有随机目标 按照技能作用范围 前后排左右排或者全体
        if (bc.targets.Count == 0)
        {
            // If filtering leaves no targets, random ones are chosen by skill range and onfinish
            // waits for that callback.
            ActionUtil.GetRandomTargetsForBC(bc, delegate (List<Battler> rlist)
            {
                bc.targets = rlist;
                TeamBattleClient.NoteActionTargetsResolved(bc);//目标根据技能范围随机选择则是实际包括的目标，同步到客户端
                onfinish();
            });

        }
        else
        {
            TeamBattleClient.NoteActionTargetsResolved(bc);
            onfinish();
        }

    }

    public virtual void HandleHoldWeapon()
    {
        //持有武器
        if (holdWeapon)
        {
            bwc = ActionUtil.PlayerHoldWeapon(bc.itemInstance.id, bc.user);
        }

    }

    public virtual string HandleBattleMsg()
    {
        return bc.user.GetMsgAtk();
    }



    public virtual void HandleFireAnim(UnityAction onfinish)
    {
        //开火 一般为枪口开火
        onfinish();
    }

    public virtual void HandleFlyAnim(Battler target, UnityAction onfinish)
    {
        //飞行动画
        onfinish();
    }

    public virtual void HandleDefAnim(Battler target, DamageInput damageInput, UnityAction onfinish)
    {
        //受击动画
        onfinish();
    }




    /**************************结算相关 的公共代码*****************/
    public virtual void HandleDamage(UnityAction onfinish, int handleIndex)
    {
        // Takes the queue head each time and recurses through the damage callback, so entries are
        // applied one after another; targets already at 0 hp are skipped, so later hits on a
        // target killed earlier do nothing.
        if (templist.Count > 0)
        {

            (Battler target, DamageInput damageInput) = templist[0];
            templist.RemoveAt(0);

            //看看角色是否死了
            if (target.GetHp() > 0)
            {

                BattleManager.GetInstance().ApplyDamageCommon(damageInput, delegate ()//传入onfinish不行 死于非命
                {
                    // The third argument is false only for the first queued entry.
                    HandleDamage(onfinish, handleIndex + 1);
                }, handleIndex != 0);
            }
            else
            {
                HandleDamage(onfinish, handleIndex + 1);
            }




        }
        else
        {
            onfinish();
        }

    }



}
