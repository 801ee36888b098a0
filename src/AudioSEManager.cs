/*
 * Lazy singleton that plays named clips from Resources/Audio/SE through one AudioSource.
 * PlayOneShot is used, so overlapping clips do not cut each other off. Each public method maps a
 * game event to a fixed clip name, and a clip missing from Resources is silently skipped.
 */
using UnityEngine;

/// <summary>
/// 音效：各处按名字播放 Resources/Audio/SE 下的短音
/// </summary>
public class AudioSEManager : MonoBehaviour
{
    static AudioSEManager instance;
    AudioSource audioSource;

    public static AudioSEManager GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("AudioSEManager").AddComponent<AudioSEManager>();
        }
        return instance;
    }

    void Awake()
    {
        instance = this;
        // An AudioSource already on the object is reused; one is added only if absent.
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Play(string seName)
    {
        AudioClip clip = Resources.Load<AudioClip>("Audio/SE/" + seName);
        if (clip == null)
        {
            return;
        }
        audioSource.PlayOneShot(clip);
    }

    //上下战车
    public void OnUpdownTank()
    {
        Play("updown_tank");
    }

    public void OnCursorMove()
    {
        Play("cursor_move");
    }

    public void OnCursorCancel()
    {
        Play("cursor_cancel");
    }

    public void OnEscape()
    {
        Play("escape");
    }

    public void OnEnemyShow()
    {
        Play("enemy_show");
    }
}
