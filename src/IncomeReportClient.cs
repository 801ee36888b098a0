/*
 * Collects gold and legend income reports in a static queue and sends them to the server in merged
 * batches. Report adds an entry and sets a flush deadline. Update starts FlushRoutine when enough
 * entries are queued or the deadline has passed. FlushRoutine takes the whole queue, sums it per
 * source and sends one request, with one retry. The static _busy flag keeps only one flush running
 * at a time. Pause and quit start a flush early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using HunterNet;

/// <summary>
/// 收入上报：把各来源得到的金 / 因攒成一包报给服务端。
///
/// Report() 只是入队；队列按「来源」合并后由 Update 成批发送，
/// 攒够条数、等满一小会儿、或单笔足够大时发出。
/// 失败时用同一个 reqId 再试一次；两次都失败只记日志。
/// 切后台 / 退出时先把队列冲一次。
/// </summary>
public class IncomeReportClient : MonoBehaviour
{
    const int OpIncomeReport = 58;

    /// <summary>收入来源。</summary>
    public const string SrcBattle  = "battle";
    public const string SrcTask    = "task";
    public const string SrcBounty  = "bounty";
    public const string SrcStory   = "story";
    public const string SrcDecompose = "decompose";
    public const string SrcCandyuan = "candyuan";
    public const string SrcEvent    = "event";
    const int MaxBatch = 10;         // 队列攒到这么多条就马上发
    const float FlushDelay = 0.6f;   // 攒一小会儿：多个来源一起发一个包
    const long ImmediateGold = 50000;    // 一笔就攒够这么多——马上发别等（省得退出时丢账）
    const long ImmediateLegend = 20000;
    const int TimeoutMs = 12000;

    static IncomeReportClient _inst;
    /// <summary>
    /// Set for the whole of a FlushRoutine run. Update and FlushNow both refuse to start another
    /// flush while it is set.
    /// </summary>
    static bool _busy;

    static readonly List<Pending> _queue = new List<Pending>();
    /// <summary>
    /// A value of -1 means no deadline is pending; it is reset whenever the queue is drained.
    /// </summary>
    static float _flushAt = -1f;
    static int _seq = 0;

    sealed class Pending
    {
        public string Src;
        public long Gold, Legend;
        public string Note;
    }

    public static IncomeReportClient GetInstance()
    {
        if (_inst != null) return _inst;
        _inst = FindObjectOfType<IncomeReportClient>();
        if (_inst != null) return _inst;
        try
        {
            var go = new GameObject("IncomeReportClient", typeof(IncomeReportClient));
            var canvas = GameObject.Find("Canvas");
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            _inst = go.GetComponent<IncomeReportClient>();
        }
        catch (Exception e) { Debug.LogWarning("[收入上报] 自建实例失败：" + e.Message); }
        return _inst;
    }

    void Awake() { _inst = this; }

    /// <summary>场景切换销毁本实例时，在飞的发送协程随之结束：放开 _busy，后来的实例才能接着发。</summary>
    void OnDestroy() { _busy = false; }

    void OnApplicationPause(bool paused) { if (paused) FlushNow(); }
    /// <summary>NetManager 退出时在发 Logout 之前先调这里；再调一次时队列已空或正在发，什么都不做。</summary>
    internal void OnApplicationQuit() { FlushNow(); }

    void FlushNow()
    {
        try
        {
            int queued;
            lock (_queue) { queued = _queue.Count; }
            // A flush already in progress means entries queued later wait for the next Update.
            if (queued <= 0 || _busy) return;
            StartCoroutine(FlushRoutine());
        }
        catch (Exception e) { Debug.LogWarning("[收入上报] 退出前冲队列失败：" + e.Message); }
    }

    /// <summary>报一笔收入（gold 和 legend 至少一个大于 0）。
    /// 这里只是登记入队，发不发得出去不影响本次收益。</summary>
    public static void Report(string src, long gold, long legend, string note = null)
    {
        try
        {
            if (string.IsNullOrEmpty(src)) return;
            if (gold <= 0 && legend <= 0) return;
            // The component must exist, because only its Update ever sends the queue.
            if (GetInstance() == null) return;
            lock (_queue)
            {
                _queue.Add(new Pending { Src = src, Gold = gold, Legend = legend, Note = note });
            }
            // 计时从「收到第一条」开始——不要因为又来了一笔就把发送推迟
            if (_flushAt < 0f) _flushAt = Time.unscaledTime + FlushDelay;
            // 一笔够大就马上发——别让它跟着退出一块丢了
            if (gold >= ImmediateGold || legend >= ImmediateLegend) _flushAt = Time.unscaledTime;
        }
        catch (Exception e) { Debug.LogWarning("[收入上报] 入队失败（不影响本次收益）：" + e.Message); }
    }

    void Update()
    {
        if (_busy) return;
        int queued;
        lock (_queue) { queued = _queue.Count; }
        if (queued <= 0) return;
        // MaxBatch counts raw entries before merging. Ten entries from one source trigger a send
        // even though they merge into one item.
        if (queued >= MaxBatch || Time.unscaledTime >= _flushAt)
            StartCoroutine(FlushRoutine());
    }

    /// <summary>把队列里现成的按「来源」合并成一包。</summary>
    static List<Item> TakeMerged()
    {
        List<Pending> taken;
        lock (_queue)
        {
            if (_queue.Count == 0) { _flushAt = -1f; return null; }
            taken = new List<Pending>(_queue);
            _queue.Clear();
            _flushAt = -1f;
        }
        // Merging by source example: battle 100 gold, task 5 legend, battle 200 gold gives [battle
        // 300 gold, task 5 legend]. Order follows first appearance, and each source keeps the note
        // of its first entry.
        var dict = new Dictionary<string, Item>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var p in taken)
        {
            Item it;
            if (!dict.TryGetValue(p.Src, out it))
            {
                it = new Item { src = p.Src, note = p.Note };
                dict[p.Src] = it;
                order.Add(p.Src);
            }
            it.gold += p.Gold;
            it.legend += p.Legend;
        }
        var outList = new List<Item>();
        foreach (var s in order) outList.Add(dict[s]);
        return outList;
    }

    static string NewReqId()
    {
        _seq++;
        return "ir-" + DateTime.UtcNow.Ticks + "-" + _seq;
    }

    IEnumerator FlushRoutine()
    {
        _busy = true;
        var items = TakeMerged();
        if (items == null || items.Count == 0) { _busy = false; yield break; }

        // One reqId is created per batch and reused for the retry.
        string reqId = NewReqId();
        var req = new Req { reqId = reqId, items = items };
        string desc = Describe(items);

        // 最多试两次，间隔一小会儿；code=0 即算成功。
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            bool ok = false;
            string why = "";
            Task<NetMsg> task = null;
            // A null NetManager.Instance raises an exception here. It is caught and recorded as a
            // send error, so the attempt counts as failed.
            try { task = NetManager.Instance.RequestAsync(OpIncomeReport, req, TimeoutMs); }
            catch (Exception e) { why = "发送异常:" + e.Message; }

            if (task != null)
            {
                while (!task.IsCompleted) yield return null;
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    var resp = task.Result;
                    if (resp != null && resp.code == 0) ok = true;
                    else why = resp == null ? "无回包" : "code=" + resp.code + " " + resp.msg;
                }
                else why = "请求未正常完成(status=" + task.Status + ")";
            }

            if (ok)
            {
                Debug.Log("[收入上报] 已上报 reqId=" + reqId + " " + desc);
                _busy = false; yield break;
            }
            if (attempt == 1)
            {
                Debug.LogWarning("[收入上报] 失败，等一下用同一个 reqId 重试：" + desc + " ⇒ " + why);
                // The wait uses real time, so it is not affected by timeScale.
                yield return new WaitForSecondsRealtime(1.2f);
            }
        }

        // 两次都失败：只记日志，不再放回队列
        Debug.LogWarning("[收入上报] ★两次都没成功（钱已照给，只是服务端没记账本）：" + desc + " reqId=" + reqId);
        // The batch has already been removed from the queue, so after two failures it is dropped.
        _busy = false;
    }

    static string Describe(List<Item> items)
    {
        long gold = 0, legend = 0;
        foreach (var it in items) { gold += it.gold; legend += it.legend; }
        return items.Count + " 条来源 / " + gold + " 金 / " + legend + " 因";
    }

    // —— 线上 DTO（字段名与服务端约定一致）——
    [Serializable] public class Item { public string src; public long gold, legend; public string note; }
    [Serializable] public class Req  { public string reqId; public List<Item> items; }
}
