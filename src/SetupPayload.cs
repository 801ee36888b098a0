/*
 * Carries the host's account id and team snapshot as one serializable pair.
 */
using System;

/// <summary>主机发给参战端的开战数据：主机账号与其整队快照（可能是 TeamSnapshotZip 打的包）。</summary>
[Serializable]
public class SetupPayload
{
    public long accountId;
    public string team;
}
