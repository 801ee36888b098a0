using UnityEngine.Events;

/// <summary>
/// 一次性动画（爆炸等）：播完回调
/// </summary>
public interface I_Anim
{
    void AnimStart(UnityAction onFinish);
}
