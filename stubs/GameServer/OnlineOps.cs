// Stand-in for the game server's online services: cloud save (op 7, kept per account, signature
// checked, zip=1 read back) and load (op 8), income report (op 58), battle run open (op 59) and
// settle (op 60) with drops rolled here from the run's seed (a room's battle: one run that the other
// member joins, drops rolled for each member), and equipment grant (op 61) with new instance ids.
// Every answer is computed from what the clients sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class OnlineOps : IOpModule
    {
        public const int OpSave = 7, OpLoad = 8, OpIncome = 58, OpRunOpen = 59, OpRunSettle = 60, OpGrant = 61;
        public const int CodeBadArchive = 1301;

        private static readonly ConditionalWeakTable<Server, OnlineOps> Of = new ConditionalWeakTable<Server, OnlineOps>();

        /// <summary>The module of one server (tests read its state).</summary>
        public static OnlineOps For(Server server)
        {
            return Of.TryGetValue(server, out var m) ? m : null;
        }

        public class Archive { public string json; public int gold; public int level; public int saves; public int zip; }
        public class IncomeItem { public string src; public long gold; public long legend; public string note; }
        public class IncomeReq { public string reqId; public List<IncomeItem> items; }
        public class Run
        {
            public long accountId; public string battleId; public long seed; public string nonce;
            public string enemyGroup; public string dungeonTag; public bool isBoss;
            public bool settled; public List<Drop> drops;
            /// <summary>A room's battle: the room, its members, the nonce each joining member opened with, and each member's drops.</summary>
            public string roomId; public List<long> members = new List<long>();
            public Dictionary<long, string> joined = new Dictionary<long, string>();
            public Dictionary<long, List<Drop>> shares = new Dictionary<long, List<Drop>>();
            public HashSet<long> taken = new HashSet<long>();
        }
        public class Drop { public string itemId; public int num; public string instanceId; public string dropToken; public string affixId; public int star; }
        public class Granted { public string itemId; public int num; public string instanceId; public string affixId; public int affixStar; }

        /// <summary>Equipment a won battle can drop, and the affixes a legend enemy's drop can carry.</summary>
        public List<string> DropPool = new List<string> { "wp_0001", "ar_0001", "tm_0001", "tc_0001" };
        public List<string> AffixPool = new List<string> { "affix_huixin", "affix_zhuangjia" };

        public readonly Dictionary<long, Archive> Archives = new Dictionary<long, Archive>();
        /// <summary>Every income report received, in order (a retry shows up twice with one reqId).</summary>
        public readonly List<IncomeReq> IncomeLog = new List<IncomeReq>();
        public readonly Dictionary<long, long> GoldLedger = new Dictionary<long, long>();
        public readonly Dictionary<long, long> LegendLedger = new Dictionary<long, long>();
        public readonly Dictionary<string, Run> Runs = new Dictionary<string, Run>();

        private readonly HashSet<string> _incomeDone = new HashSet<string>();
        private readonly Dictionary<string, List<Granted>> _grantDone = new Dictionary<string, List<Granted>>();
        private long _nextInstance = 1;
        private long _nextBattle = 1;
        private readonly Random _rng = new Random();

        public void Register(Server server)
        {
            Of.AddOrUpdate(server, this);
            server.Register(OpSave, Save);
            server.Register(OpLoad, Load);
            server.Register(OpIncome, Income);
            server.Register(OpRunOpen, RunOpen);
            server.Register(OpRunSettle, RunSettle);
            server.Register(OpGrant, Grant);
            server.Features["equipGrant"] = true;
            server.Features["serverDrop"] = true;
        }

        // ---- cloud save ----

        private class SaveReq { public long accountId; public string data; public int gold; public int level; public string sign; public int zip; }
        private class LoadReq { public int zip; }

        private Msg Save(Session s, Msg req)
        {
            var r = req.Read<SaveReq>();
            if (r == null || string.IsNullOrEmpty(r.data)) return Msg.Fail(2, "存档为空");
            if (r.accountId != 0 && r.accountId != s.AccountId) return Msg.Fail(1102, "存档不属于当前账号");
            string json = r.data;
            if (r.zip == 1 && !TryGunzip(r.data, out json)) return Msg.Fail(2, "存档解压失败");
            if (!string.Equals(Sign(s.Token, json), r.sign, StringComparison.OrdinalIgnoreCase))
                return Msg.Fail(CodeBadArchive, "存档签名校验失败");
            JObject root;
            try { root = JObject.Parse(json); }
            catch (Exception) { return Msg.Fail(CodeBadArchive, "存档不合法"); }
            // The server issues equipment ids: pieces still holding a local id ("L...") get one,
            // and the client is told where each one goes.
            var patches = new List<object>();
            IssueIds(root, "", patches);
            if (patches.Count > 0) json = root.ToString(Newtonsoft.Json.Formatting.None);
            Archives.TryGetValue(s.AccountId, out var old);
            Archives[s.AccountId] = new Archive { json = json, gold = r.gold, level = r.level, saves = (old?.saves ?? 0) + 1, zip = r.zip };
            return Msg.Ok(new { ok = 1, equipmentIdPatches = patches });
        }

        private void IssueIds(JToken t, string path, List<object> patches)
        {
            if (t is JObject o)
            {
                if (o["instanceId"] is JValue v && v.Type == JTokenType.String && ((string)v).StartsWith("L"))
                {
                    string id = NewInstanceId();
                    o["instanceId"] = id;
                    patches.Add(new { path, instanceId = id });
                }
                foreach (var p in o.Properties())
                    IssueIds(p.Value, path.Length == 0 ? p.Name : path + "/" + p.Name, patches);
            }
            else if (t is JArray a)
            {
                for (int i = 0; i < a.Count; i++) IssueIds(a[i], path + "[" + i + "]", patches);
            }
        }

        private Msg Load(Session s, Msg req)
        {
            var r = req.Read<LoadReq>();
            int zip = r != null && r.zip == 1 ? 1 : 0;
            if (!Archives.TryGetValue(s.AccountId, out var a))
                return Msg.Ok(new { exists = false, data = "", zip });
            return Msg.Ok(new { exists = true, data = zip == 1 ? Gzip(a.json) : a.json, zip });
        }

        /// <summary>HMAC-SHA256 of the plaintext archive keyed by the session's login token, lower-case hex.</summary>
        public static string Sign(string token, string json)
        {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(token ?? "")))
                return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(json ?? "")).Select(b => b.ToString("x2")));
        }

        public static string Gzip(string text)
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                {
                    byte[] raw = Encoding.UTF8.GetBytes(text);
                    gz.Write(raw, 0, raw.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static bool TryGunzip(string data, out string text)
        {
            text = null;
            try
            {
                using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(data)), CompressionMode.Decompress))
                using (var sr = new StreamReader(gz, Encoding.UTF8))
                    text = sr.ReadToEnd();
                return true;
            }
            catch (Exception) { return false; }
        }

        // ---- income report ----

        private Msg Income(Session s, Msg req)
        {
            var r = req.Read<IncomeReq>();
            if (r == null || string.IsNullOrEmpty(r.reqId) || r.items == null || r.items.Count == 0)
                return Msg.Fail(2, "参数错误");
            IncomeLog.Add(r);
            if (_incomeDone.Contains(s.AccountId + "/" + r.reqId))
                return Msg.Ok(new { reqId = r.reqId, replay = 1 });
            if (r.items.Any(i => i == null || string.IsNullOrEmpty(i.src) || i.gold < 0 || i.legend < 0))
                return Msg.Fail(2, "收入数额不合法 reqId=" + r.reqId);
            _incomeDone.Add(s.AccountId + "/" + r.reqId);
            GoldLedger[s.AccountId] = GoldLedger.GetValueOrDefault(s.AccountId) + r.items.Sum(i => i.gold);
            LegendLedger[s.AccountId] = LegendLedger.GetValueOrDefault(s.AccountId) + r.items.Sum(i => i.legend);
            return Msg.Ok(new { reqId = r.reqId, replay = 0 });
        }

        // ---- battle drops ----

        private class OpenReq { public string battleNonce; public string roomId; public string enemyGroup; public string enemyIds; public bool isBoss; public string dungeonTag; public List<long> members; }
        private class SettleReq { public string battleId; public string roomId; public string enemyIds; public bool win; public bool escaped; public string resultHash; }

        private Msg RunOpen(Session s, Msg req)
        {
            var r = req.Read<OpenReq>();
            if (r == null || string.IsNullOrEmpty(r.battleNonce)) return Msg.Fail(2, "缺少 battleNonce");
            // A retried open of the same battle gets the same run back.
            var run = Runs.Values.FirstOrDefault(x => (x.accountId == s.AccountId && x.nonce == r.battleNonce)
                || (x.joined.TryGetValue(s.AccountId, out string n) && n == r.battleNonce));
            if (run == null && !string.IsNullOrEmpty(r.roomId))
            {
                // A room member joins the open run its room mate started for the battle they share (its open lists the mate).
                run = Runs.Values.LastOrDefault(x => !x.settled && x.roomId == r.roomId && x.accountId != s.AccountId && r.members != null && r.members.Contains(x.accountId));
                if (run != null) { run.joined[s.AccountId] = r.battleNonce; run.members.Add(s.AccountId); }
            }
            if (run == null)
            {
                run = new Run
                {
                    accountId = s.AccountId, battleId = "B" + s.AccountId + "-" + _nextBattle++, seed = _rng.Next(1, int.MaxValue),
                    nonce = r.battleNonce, enemyGroup = r.enemyGroup ?? "", dungeonTag = r.dungeonTag ?? "", isBoss = r.isBoss,
                    roomId = r.roomId ?? "", members = r.members ?? new List<long>()
                };
                Runs[run.battleId] = run;
            }
            return Msg.Ok(new { battleId = run.battleId, seed = run.seed });
        }

        private Msg RunSettle(Session s, Msg req)
        {
            var r = req.Read<SettleReq>();
            if (r == null || string.IsNullOrEmpty(r.battleId) || !Runs.TryGetValue(r.battleId, out var run)
                || (run.accountId != s.AccountId && !run.joined.ContainsKey(s.AccountId)))
                return Msg.Fail(2, "战斗不存在");
            if (!run.settled)
            {
                // The first settle decides: every member of the run gets its own drops.
                run.settled = true;
                var rng = new Random((int)(run.seed % int.MaxValue));
                int token = 0;
                foreach (long member in new[] { run.accountId }.Concat(run.members).Distinct())
                {
                    var drops = new List<Drop>();
                    if (r.win && !r.escaped && DropPool.Count > 0)
                    {
                        // One piece per defeated enemy ("id@legend@hp[@n]"), picked with the run's seed;
                        // a legend enemy's piece carries an affix with a star of its legend level (1..5).
                        foreach (string sig in (r.enemyIds ?? "").Split('|').Where(x => x.Length > 0))
                        {
                            string[] p = sig.Split('@');
                            int legend = p.Length > 1 && int.TryParse(p[1], out int l) ? l : 0;
                            var d = new Drop { itemId = DropPool[rng.Next(DropPool.Count)], num = 1, instanceId = NewInstanceId(), dropToken = run.battleId + "#" + token++ };
                            if (legend > 0 && AffixPool.Count > 0)
                            {
                                d.affixId = AffixPool[rng.Next(AffixPool.Count)];
                                d.star = Math.Min(5, legend);
                            }
                            drops.Add(d);
                        }
                    }
                    run.shares[member] = drops;
                }
                run.drops = run.shares[run.accountId];
            }
            bool dup = !run.taken.Add(s.AccountId);
            return Msg.Ok(new { drops = run.shares.GetValueOrDefault(s.AccountId) ?? new List<Drop>(), dup });
        }

        // ---- equipment grant ----

        private class GrantItem { public string itemId; public string mode; public string affixId; public int affixStar; public int enemyLevel; public int enemyLegend; public bool dungeon; public int num; }
        private class GrantReq { public string reqId; public string src; public List<GrantItem> items; }

        private Msg Grant(Session s, Msg req)
        {
            var r = req.Read<GrantReq>();
            if (r == null || string.IsNullOrEmpty(r.reqId) || r.items == null) return Msg.Fail(2, "参数错误");
            string key = s.AccountId + "/" + r.reqId;
            if (_grantDone.TryGetValue(key, out var again))
                return Msg.Ok(new { granted = again, rejected = new List<string>(), replay = 1 });
            var granted = new List<Granted>();
            var rejected = new List<string>();
            foreach (var it in r.items)
            {
                if (it == null || string.IsNullOrEmpty(it.itemId) || it.num > 99) { rejected.Add(it?.itemId ?? ""); continue; }
                var g = new Granted { itemId = it.itemId, num = Math.Max(1, it.num), instanceId = NewInstanceId() };
                if (!string.IsNullOrEmpty(it.affixId))
                {
                    // "design" keeps the asked star; otherwise the star follows the enemy's level and legend.
                    g.affixId = it.affixId;
                    g.affixStar = it.mode == "design" || it.affixStar > 0
                        ? Math.Max(1, Math.Min(5, it.affixStar))
                        : Math.Min(5, 1 + it.enemyLegend + it.enemyLevel / 20);
                }
                granted.Add(g);
            }
            if (granted.Count == 0) return Msg.Fail(3, "没有可签发的装备");
            _grantDone[key] = granted;
            return Msg.Ok(new { granted, rejected, replay = 0 });
        }

        private string NewInstanceId()
        {
            return "S" + (_nextInstance++).ToString("D8");
        }
    }
}
