/*
 * Plays spriteArr once on this object's SpriteRenderer, one sprite per frameInterval seconds from
 * AnimStart, then calls the finish callback; a null onFinish marks it idle so Update does nothing.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 一次性帧动画（地雷爆炸等）：spriteArr 逐帧显示在本对象的 SpriteRenderer 上，播完最后一帧回调
/// </summary>
public class FrameAnim : MonoBehaviour, I_Anim
{
    public Sprite[] spriteArr;
    public float frameInterval = 0.1f;

    private UnityAction onFinish;
    private int spriteIndex;
    private float timer;

    public void AnimStart(UnityAction onFinish)
    {
        this.onFinish = onFinish;
        spriteIndex = 0;
        timer = 0;
        ShowFrame();
    }

    void Update()
    {
        if (onFinish == null)
        {
            return;
        }
        timer += Time.deltaTime;
        if (timer < frameInterval)
        {
            return;
        }
        // With 4 sprites at 0.1 s, sprites 1..3 appear near 0.1, 0.2, 0.3 s and the callback fires
        // near 0.4 s; resetting to 0 drops any overshoot.
        timer = 0;
        spriteIndex++;
        if (spriteArr == null || spriteIndex >= spriteArr.Length)
        {
            // Cleared before invoking so a callback that calls AnimStart again keeps its new
            // callback.
            UnityAction callback = onFinish;
            onFinish = null;
            callback.Invoke();
            return;
        }
        ShowFrame();
    }

    void ShowFrame()
    {
        SpriteRenderer sr = GetComponent<SpriteRenderer>();
        if (sr != null && spriteArr != null && spriteIndex < spriteArr.Length)
        {
            sr.sprite = spriteArr[spriteIndex];
        }
    }
}
