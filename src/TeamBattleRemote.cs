using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 参战端（镜像主机的战斗）的入场与回放队列状态。没有房间/没有入场提交时不镜像，按单人战开。
/// </summary>
public static class TeamBattleRemote
{
    /// <summary>主机 setup 里的敌人 id（以 | 分隔），参战端据此重建敌群。</summary>
    public static string EnemiesList = "";
    public static bool IsEntryCancelled;

    private static bool _subscribed;
    /// <summary>本机已上传给主机、主机尚未执行的指令</summary>
    internal static readonly List<BattleCommand> _uploaded = new List<BattleCommand>();

    public static void EnsureSubscribe()
    {
        if (_subscribed)
        {
            return;
        }
        _subscribed = true;
        _uploaded.Clear();
    }

    /// <summary>只有本场真的有入场提交（参战端、有队友、收到主机 setup）才镜像入场。</summary>
    public static bool ShouldMirrorEnter()
    {
        return !IsEntryCancelled && !TeamBattleClient.IsHostMode && TeamBattleClient.HasRemoteMate
            && !string.IsNullOrEmpty(TeamBattleClient.RemoteSetupJson);
    }

    public static void StartQueue(BattleManager bm)
    {
        Debug.Log("[TeamBattle] 参战端回放队列启动 room=" + TeamBattleClient.CurrentRoomId);
    }

    /// <summary>撤回本机已上传、主机还没执行的最后一条指令。</summary>
    public static bool TryCancelLastUpload(BattleManager bm, out Battler undone)
    {
        undone = null;
        if (_uploaded.Count == 0)
        {
            return false;
        }
        BattleCommand last = _uploaded[_uploaded.Count - 1];
        _uploaded.RemoveAt(_uploaded.Count - 1);
        undone = last.user;
        return undone != null;
    }
}
