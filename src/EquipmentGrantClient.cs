/*
 * Registers newly obtained equipment with the server and turns the reply into ItemInstance objects
 * carrying server-issued instance IDs. Grant checks the switch and connection, then gets or
 * creates a single component instance. It runs the Run coroutine on that instance, which sends one
 * request and polls the task each frame. Every outcome ends in exactly one onDone call: a
 * non-empty list on success, or null on any failure. A null onDone is the exception, since Grant
 * then returns without doing anything.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using HunterNet;

public class EquipmentGrantClient : MonoBehaviour
{
    // ==================== 装备签发：新得的装备先到服务端登记，拿到服务端给的「实例 ID」 ====================
    //
    // 请求（op 61）带上 reqId / 来源 / 装备列表；服务端回包里 granted[] 每条自带 instanceId（可能带附魔）。
    // 没能签发（未连接 / 超时 / 服务端拒绝 / 回包解析不出来）时回调 null，调用方原样使用本地装备。
    // 只发一次，不重试。
    //
    // 默认关（EquipmentGrantClient.SetSupported(true) 才开）。没打开时不会发任何请求。
    const int OpEquipmentGrant = 61;
    const int TimeoutMs = 8000;

    /// <summary>
    /// Shared instance, set by Awake or by GetInstance.
    /// </summary>
    static EquipmentGrantClient _inst;
    static bool _supported;
    /// <summary>
    /// Per-session counter appended to reqId, so two requests in the same tick still get distinct
    /// IDs.
    /// </summary>
    static int _seq;

    /// <summary>总开关。</summary>
    public static bool Supported { get { return _supported; } }
    public static void SetSupported(bool value) { _supported = value; }

    /// <summary>现在能不能发签发请求：开关开着 + 联机模式 + 已连服务器。</summary>
    public static bool Available
    {
        get
        {
            return _supported
                && SaveManager.OnlineMode
                && HunterNet.NetManager.Instance != null
                && HunterNet.NetManager.Instance.Connected;
        }
    }

    public static EquipmentGrantClient GetInstance()
    {
        if (_inst != null) return _inst;
        // An existing component in the scene is reused before a new one is created.
        _inst = FindObjectOfType<EquipmentGrantClient>();
        if (_inst != null) return _inst;
        try
        {
            // Adding the component here runs Awake, which already sets _inst; the GetComponent
            // call that follows yields the same object.
            var go = new GameObject("EquipmentGrantClient", typeof(EquipmentGrantClient));
            var canvas = GameObject.Find("Canvas");
            // Parenting under an object named "Canvas" happens only if such an object exists;
            // otherwise the new object stays at the scene root.
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            _inst = go.GetComponent<EquipmentGrantClient>();
        }
        catch (System.Exception ex) { Debug.LogWarning("[装备签发] 自建实例失败：" + ex.Message); }
        return _inst;
    }

    void Awake() { _inst = this; }

    /// <summary>给一件装备签发一次。没签到 → onDone(null)，调用方原样使用本地未签发的装备。</summary>
    public static void Grant(string src, string itemId, int num, System.Action<List<ItemInstance>> onDone)
    {
        Grant(src, new List<Ask> { new Ask(itemId, num) }, onDone);
    }

    /// <summary>一件都没签到 → onDone(null)，调用方原样使用本地未签发的装备。</summary>
    public static void Grant(string src, List<Ask> asks, System.Action<List<ItemInstance>> onDone)
    {
        if (onDone == null) return;
        // Nothing is sent when the client is unavailable or nothing is asked for; the caller gets
        // null straight away.
        if (!Available || asks == null || asks.Count == 0) { onDone(null); return; }
        var client = GetInstance();
        if (client == null) { onDone(null); return; }
        client.StartCoroutine(client.Run(src, asks, onDone));
    }

    IEnumerator Run(string src, List<Ask> asks, System.Action<List<ItemInstance>> onDone)
    {
        // The reqId has the form "eg-<UTC ticks>-<counter>".
        var req = new Req
        {
            reqId = "eg-" + System.DateTime.UtcNow.Ticks + "-" + (++_seq),
            src   = src,
            items = new List<ReqItem>(asks.Count),
        };
        foreach (var a in asks)
            req.items.Add(new ReqItem { itemId = a.itemId, num = a.num,
                mode = a.mode ?? "", affixId = a.affixId ?? "", affixStar = a.affixStar,
                enemyLevel = a.enemyLevel, enemyLegend = a.enemyLegend, dungeon = a.dungeon });

        Task<NetMsg> task = null;
        // If RequestAsync throws before returning a task, the task stays null and the flow ends
        // with onDone(null).
        try { task = NetManager.Instance.RequestAsync(OpEquipmentGrant, req, TimeoutMs); }
        catch (System.Exception ex) { Debug.LogWarning("[装备签发] 发送失败：" + ex.Message); }

        if (task == null) { onDone(null); yield break; }
        while (!task.IsCompleted) yield return null;

        // A faulted or cancelled task, including a timeout, reports null.
        if (task.Status != TaskStatus.RanToCompletion)
        {
            Debug.LogWarning("[装备签发] 请求未正常完成：" + task.Status);  // 超时也走这里
            onDone(null);
            yield break;
        }
        var resp = task.Result;
        if (resp == null || resp.code != 0)
        {
            Debug.LogWarning("[装备签发] 服务端未签发：" + (resp == null ? "无回包" : "code=" + resp.code + " " + resp.msg));
            onDone(null);
            yield break;
        }

        var granted = new List<ItemInstance>();
        try
        {
            // Empty data skips parsing, which leaves granted empty and leads to null.
            var parsed = string.IsNullOrEmpty(resp.data) ? null : JsonUtility.FromJson<Resp>(resp.data);
            if (parsed != null && parsed.granted != null)
                foreach (var g in parsed.granted)
                {
                    // Entries without an itemId or an instanceId are skipped rather than failing
                    // the whole reply.
                    if (g == null || string.IsNullOrEmpty(g.itemId) || string.IsNullOrEmpty(g.instanceId)) continue;
                    // A count of 0 or less becomes 1.
                    var ins = new ItemInstance(g.itemId, Mathf.Max(1, g.num), false);
                    ins.instanceId = g.instanceId;
                    // Affix data is copied only when an affixId is present, and its star is raised
                    // to at least 1.
                    if (!string.IsNullOrEmpty(g.affixId))
                    {
                        ins.affixId = g.affixId;
                        ins.affixStar = Mathf.Max(1, g.affixStar);
                    }
                    granted.Add(ins);
                }
        }
        catch (System.Exception ex) { Debug.LogWarning("[装备签发] 回包解析失败：" + ex.Message); }

        // The result is all or nothing at the list level: an empty list is reported as null, never
        // as an empty list.
        if (granted.Count == 0) { onDone(null); yield break; }         // 一件都没签到：不改本地存档
        onDone(granted);
    }

    public sealed class Ask                                   // 一次登记的一条请求项
    {
        public string itemId;
        public int affixStar;
        public int enemyLevel;
        public int enemyLegend;
        public bool dungeon;
        public int num = 1;
        public string mode = "";
        public string affixId = "";
        /// <summary>
        /// The constructor raises num to at least 1; fields set afterwards are not clamped.
        /// </summary>
        public Ask(string id, int n) { itemId = id; num = Mathf.Max(1, n); }
    }

    // —— 线上 DTO（字段名与服务端约定一致）——
    [System.Serializable] public class ReqItem { public string itemId; public string mode; public string affixId; public int affixStar; public int enemyLevel; public int enemyLegend; public bool dungeon; public int num = 1; }
    [System.Serializable] public class Req { public string reqId; public string src; public List<ReqItem> items; }
    [System.Serializable] public class RespItem { public string itemId; public int num; public string itemJson; public string instanceId; public string affixId; public int affixStar; }
    [System.Serializable] public class Resp { public List<RespItem> granted; public List<string> rejected; public int replay; }
}
