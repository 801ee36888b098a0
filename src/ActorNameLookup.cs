/*
 * Returns the display name stored for an actor id in the current save's nameDic, or "" for an
 * empty id, or the id itself when no save, entry or name is found or the lookup throws.
 */
using UnityEngine;

/// <summary>Actor id → 显示名（走 SavePlayer.nameDic）</summary>
public static class ActorNameLookup
{
    public static string Of(string actorId)
    {
        if (string.IsNullOrEmpty(actorId)) return "";
        try
        {
            var sp = SaveManager.GetSavePlayer();
            if (sp != null && sp.nameDic != null &&
                sp.nameDic.TryGetValue(actorId, out var name) && !string.IsNullOrEmpty(name))
                return name;
        }
        catch { }
        return actorId; // 查不到名字时回退成原始 id
    }
}
