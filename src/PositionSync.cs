/*
 * Copies the leader's current map id and grid-snapped position into a save, and leaves the save
 * untouched when the save, manager, player or active map is missing.
 */
using UnityEngine;

/// <summary>
/// 把地图上玩家的实时位置（所在地图、格子中心坐标）写进存档
/// </summary>
public static class PositionSync
{
    public static void Apply(SavePlayer sp)
    {
        if (sp == null) return;
        GameManager gm = GameManager.GetInstance();
        if (gm == null || gm.player == null || string.IsNullOrEmpty(gm.activeGameSceneId)) return;
        Vector3 pos = gm.player.transform.position;
        sp.locId = gm.activeGameSceneId;
        sp.locX = PlayerContorlNew.SnapCellCenter(pos.x);
        sp.locY = PlayerContorlNew.SnapCellCenter(pos.y);
    }
}
