using System;
using System.Collections.Generic;

// 联队房间协议 DTO（op 30 进房 / 31 转发给房间另一名成员 / 32 离开，推送 9004）

/// <summary>进房请求。</summary>
[Serializable]
public class RoomJoinReq
{
    public string roomId;
}

/// <summary>进房回包：房间号与房间里的全部成员账号（含自己）。</summary>
[Serializable]
public class RoomJoinResult
{
    public string roomId;
    public List<long> members;
}

/// <summary>
/// 房间里的一帧：本机发给另一名成员（op 31），或服务端推来（9004，from 为发送者账号；
/// join / leave / drop 是服务端自己报的成员进出）。各类型用到的字段见各字段注释。
/// </summary>
[Serializable]
public class TeamFrame
{
    public string type;
    public long from;
    public int seq;       // hello / snapshot / accept 的序号；turnStart / state / end 的回合
    public string unit;   // 单位（TeamBattleClient.UnitRef）
    public string kind;   // act / upload 的指令类型；cost 的种类；cmdWindow 的状态
    public string id;     // 物品、特技或 buff 的 id；setup 的敌群
    public List<string> targets = new List<string>();   // act / upload 的目标
    public int times;     // act 的打击轮数
    public int hole;      // act / upload / cost 的孔位
    public int num;       // buff 的剩余回合；heal 的 HP；cost 的剩余数；end 的经验
    public int num2;      // buff 的强度；heal 的回复量；end 的金钱
    public bool on;       // buff 移除；updown 在车上；setup 是 boss；challenge 友谊战；end 胜利
    public bool on2;      // end：活着
    public string text;   // 快照包 / setup 包 / 理由 / 动作名 / buff 动画 / upload 的特技
    public string text2;  // setup 的敌人 id 表；buff 的附加数值；cmdWindow 的说明；act / upload 的物品实例（instanceId）
    public List<TeamUnitState> units = new List<TeamUnitState>();   // turnStart / state / end：主机各单位的现状
}

/// <summary>主机一个单位的现状：HP、战车 SP（不在车上为 -1）、护盾与 buff。</summary>
[Serializable]
public class TeamUnitState
{
    public string unit;
    public int hp;
    public int sp;
    public int shield;
    public List<BuffInstance> buffs = new List<BuffInstance>();
}
