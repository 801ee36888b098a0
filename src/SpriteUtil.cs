/*
 * Caches sprites by name after loading them through HotRes, so repeated lookups return the same
 * object.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 图片资源（按名字取：热资源优先，否则 Resources/Sprite）
/// </summary>
public static class SpriteUtil
{
    private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

    /// <summary>按名字取图，同名同一张；空名为 null</summary>
    internal static Sprite GetSprite(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        Sprite sprite;
        // The null check also catches a cached sprite that Unity has since destroyed, which is
        // then loaded again.
        if (cache.TryGetValue(name, out sprite) && sprite != null)
        {
            return sprite;
        }
        sprite = HotRes.LoadSprite("Sprite", name);
        // Failed loads are not cached, so they are retried on the next call.
        if (sprite != null)
        {
            sprite.name = name;
            cache[name] = sprite;
        }
        return sprite;
    }

    /// <summary>角色头像（配置和皮肤都没给时的兜底）</summary>
    internal static Sprite GetHeadSprite(string actorId)
    {
        return GetSprite("Head/" + actorId);
    }
}
