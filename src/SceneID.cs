/// <summary>场景名（SceneManager 按名加载/卸载）。</summary>
public static class SceneID
{
    /// <summary>
    /// Must equal the battle scene's name exactly, since the scene is looked up by name.
    /// </summary>
    public const string Battle = "Battle";
}
