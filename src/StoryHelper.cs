/*
 * Runs delayed callbacks on a helper GameObject that is created lazily and created again whenever
 * the previous one has been destroyed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 剧情辅助：延时回调
/// </summary>
public class StoryHelper : MonoBehaviour
{
    static StoryHelper instance;

    static StoryHelper GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("StoryHelper").AddComponent<StoryHelper>();
        }
        return instance;
    }

    void OnDestroy()
    {
        // Coroutines on a destroyed host stop, so their pending callbacks never fire; the next
        // Wait creates a new host.
        if (instance == this) instance = null;
    }

    public static void Wait(float seconds, UnityAction action)
    {
        GetInstance().StartCoroutine(WaitCoroutine(seconds, action));
    }

    static IEnumerator WaitCoroutine(float seconds, UnityAction action)
    {
        yield return new WaitForSeconds(seconds);
        action.Invoke();
    }
}
