/*
 * Event kinds and the serializable log record; fromUnit and toUnit hold unit key strings.
 */
using System;

public enum BattleEventKind
{
    Act,
    Buff,
    Damage,
    Death,
}

/// <summary>战斗事件日志的一条（谁对谁、第几回合、数值与剩余血量）。</summary>
[Serializable]
public class BattleEvent
{
    public BattleEventKind kind;
    public int turn;
    public string fromUnit;
    public string toUnit;
    public int value;
    public int hpAfter;
    public string note;
}
