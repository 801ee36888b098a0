/*
 * Loads prefabs, sprites and enemy configs by address. Each load tries the hot-update asset
 * service first and falls back to Unity Resources at builtinFolder/id. keepAlive chooses the
 * persistent loader over the plain synchronous one. Enemy configs also go through a cache in
 * DataUtil.enemyConfigDic, which is filled after the first successful load.
 */
using UnityEngine;

public static class HotRes
{
    public static bool HotReady => HunterRes.AssetService.Ready;

    public static GameObject LoadPrefab(string builtinFolder, string id, bool keepAlive = false)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var go = keepAlive
            ? HunterRes.AssetService.LoadAssetPersistent<GameObject>(id)
            : HunterRes.AssetService.LoadAssetSync<GameObject>(id);
        if (go != null) return go;
        // Example: folder "Prefab/EnemyConfig" and id "e1" make the Resources path
        // "Prefab/EnemyConfig/e1".
        return Resources.Load<GameObject>(builtinFolder + "/" + id);
    }

    /// <summary>
    /// keepAlive defaults to true here, unlike LoadPrefab, so component lookups use the persistent
    /// loader unless the caller says otherwise.
    /// </summary>
    public static T LoadComponent<T>(string builtinFolder, string id, bool keepAlive = true) where T : Component
    {
        var go = LoadPrefab(builtinFolder, id, keepAlive);
        return go == null ? null : go.GetComponent<T>();
    }

    public static Sprite LoadSprite(string builtinFolder, string id, bool keepAlive = true)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var sprite = keepAlive
            ? HunterRes.AssetService.LoadAssetPersistent<Sprite>(id)
            : HunterRes.AssetService.LoadAssetSync<Sprite>(id);
        if (sprite != null) return sprite;
        return Resources.Load<Sprite>(builtinFolder + "/" + id);
    }

    public static EnemyConfig LoadEnemyConfig(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        EnemyConfig cfg = null;
        // A cached entry wins, and a null cached value is treated as a miss.
        if (DataUtil.enemyConfigDic.TryGetValue(id, out cfg) && cfg != null) return cfg;
        cfg = LoadComponent<EnemyConfig>("Prefab/EnemyConfig", id);
        // The builtin dictionary is consulted only when neither the cache nor an asset yields a
        // config, and a hit there is cached as well.
        if (cfg == null) DataUtil.builtinEnemyConfigDic.TryGetValue(id, out cfg);
        if (cfg != null) DataUtil.enemyConfigDic[id] = cfg;
        return cfg;
    }

    /// <summary>判断当前热更清单里是否包含该地址（是否为热资源）</summary>
    public static bool ExistsInHot(string id)
    {
        // Returns false until the asset service reports ready, so nothing counts as hot before
        // then.
        if (string.IsNullOrEmpty(id) || !HotReady) return false;
        return HunterRes.AssetService.IsLocationValidSafe(id);
    }
}
