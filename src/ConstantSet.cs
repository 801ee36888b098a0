/// <summary>
/// 常量
/// </summary>
public static class ConstantSet
{
    public const int SAVE_VERSION_LIMIT = 1;//新档的存档版本
}
