/*
 * Plays dialogue lines from a JSON table through AsidePanel. StartTalk pauses the game and shows
 * the first line. Each panel callback then shows the next line, and after the last one the panel
 * closes, the pause is lifted and onFinish runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// 对话：按对话 id（或地图事件对象的事件 id）从 Data/Talk 取台词，逐句在旁白框显示，按 A 翻页
/// </summary>
public class TalkManager : MonoBehaviour
{
    [Serializable]
    class TalkRow
    {
        public string id;
        public string[] lines;
    }

    [Serializable]
    class TalkTable
    {
        public TalkRow[] talks;
    }

    static TalkManager instance;
    static Dictionary<string, string[]> talkDic;

    public static TalkManager GetInstance()
    {
        if (instance == null)
        {
            instance = new GameObject("TalkManager").AddComponent<TalkManager>();
        }
        return instance;
    }

    void Awake()
    {
        // Setting the instance here covers both a manager placed in the scene and the one
        // GetInstance adds, since AddComponent runs Awake at once.
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    static Dictionary<string, string[]> GetTalkDic()
    {
        // Stored in a static field, so it is read once and kept across manager instances; a
        // repeated id keeps its last lines.
        if (talkDic == null)
        {
            talkDic = new Dictionary<string, string[]>();
            TextAsset asset = Resources.Load<TextAsset>("Data/Talk");
            if (asset != null)
            {
                TalkTable table = JsonUtility.FromJson<TalkTable>(asset.text);
                foreach (TalkRow row in table.talks)
                {
                    talkDic[row.id] = row.lines;
                }
            }
        }
        return talkDic;
    }

    /// <summary>
    /// 地图上的笔记等：台词按该对象的事件 id 查
    /// </summary>
    public void StartTalk(GameObject talkObj, UnityAction onFinish)
    {
        StartTalk(GameManager.GetInstance().GetEventId(talkObj), onFinish);
    }

    public void StartTalk(string talkId, UnityAction onFinish)
    {
        string[] lines;
        if (!GetTalkDic().TryGetValue(talkId, out lines) || lines == null || lines.Length == 0)
        {
            Debug.LogWarning("没有对话：" + talkId);
            if (onFinish != null) onFinish.Invoke();
            return;
        }
        SetPause(true);
        ShowLine(lines, 0, onFinish);
    }

    void ShowLine(string[] lines, int index, UnityAction onFinish)
    {
        if (index >= lines.Length)
        {
            AsidePanel.GetInstance().Close();
            SetPause(false);
            if (onFinish != null) onFinish.Invoke();
            return;
        }
        // The third callback drives paging: each confirm shows index + 1, and when index reaches
        // the length the talk ends.
        AsidePanel.GetInstance().Open(lines[index], () => { }, () => ShowLine(lines, index + 1, onFinish));
    }

    static void SetPause(bool pause)
    {
        GameManager gm = GameManager.GetInstance();
        if (gm != null) gm.isPause = pause;
    }
}
