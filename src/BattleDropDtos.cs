/*
 * Serializable data classes for the battle open and settle exchange. Their public field names form
 * the message layout agreed with the server, so renaming a field changes what is sent or read.
 */
using System;
using System.Collections.Generic;

// 战斗掉落权威化协议 DTO（op 59 开局 / op 60 结算，字段名与服务端约定一致）

/// <summary>开局请求：同一场战斗的重试都带同一个 battleNonce。</summary>
[Serializable]
public class BattleRunOpenReq
{
    /// <summary>
    /// The same nonce is reused on every retry of one battle's open request.
    /// </summary>
    public string battleNonce;
    public string roomId;
    public string enemyGroup;
    public string enemyIds;
    public bool isBoss;
    public string dungeonTag;
    public List<long> members;
}

[Serializable]
public class BattleRunOpenResult
{
    public string battleId;
    public long seed;
}

/// <summary>结算请求：enemyIds 为实际击败的敌人签名，以 | 分隔。</summary>
[Serializable]
public class BattleClientSettleReq
{
    public string battleId;
    public string roomId;
    public string enemyIds;
    public bool win;
    public bool escaped;
    public string resultHash;
}

/// <summary>服务端掷出的一件掉落；star &gt; 0 时带附魔。</summary>
[Serializable]
public class BattleClientDropDto
{
    public string itemId;
    public int num;
    public string instanceId;
    public string dropToken;
    public string affixId;
    public int star;
}

[Serializable]
public class BattleClientSettleResult
{
    public List<BattleClientDropDto> drops;
    public bool dup;
}
