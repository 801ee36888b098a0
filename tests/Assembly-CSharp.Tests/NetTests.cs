/*
 * Tests the client networking layer against a local GameServer that TestEnv starts. Each test
 * drives work with TestEnv.Pump or EngineLoop.RunUntil, which run engine frames until a task or
 * condition completes. The tests cover request and reply ordering, overlapping connects, timeouts
 * with late replies, a dropped link, chat through ChatLogic, and the kick when the same account
 * logs in twice. NetSession and the ChatLogic and NetManager events are static, so each test
 * removes its handlers in a finally block before the next test runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using HunterNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("Engine")]
public class NetTests
{
    /// <summary>
    /// HoldOp registers this op code on the test server.
    /// </summary>
    const int OpHeld = 77;

    /// <summary>Op 77 on the server: the reply is held until the test pushes it.</summary>
    static ConcurrentQueue<GameServer.Session> HoldOp(TestEnv env)
    {
        var held = new ConcurrentQueue<GameServer.Session>();
        // Returning null sends no reply; the stored session lets the test push the reply itself
        // later.
        env.Server.Register(OpHeld, (s, req) => { held.Enqueue(s); return null; });
        return held;
    }

    [Fact]
    public void TwoRequestsInARow_RepliesInOrder()
    {
        using var env = new TestEnv();
        var m = env.Login("alice");
        Assert.True(NetSession.AccountId > 0);
        Assert.Equal("alice", NetSession.Username);
        Assert.Equal("127.0.0.1", NetSession.ZoneHost);

        var first = m.RequestAsync(9, new ChatSendReq { channel = 1, content = "one" }, 5000);
        // Both requests go out before any frame runs, so the client must match the replies to them
        // in order.
        var second = m.RequestAsync(10, new ChatHistoryReq { channel = 1 }, 5000);
        // Only the second task is pumped, so the assert on the first task shows its reply was
        // handled first.
        var r2 = TestEnv.Pump(second);
        Assert.True(first.IsCompleted);
        Assert.Equal(9, first.Result.op);
        Assert.Equal(0, first.Result.code);
        Assert.Equal(10, r2.op);
        // The history already holds the first request's message, so the server processed the
        // requests in the order they were sent.
        var hist = JsonUtility.FromJson<ChatHistoryResult>(r2.data);
        Assert.Equal("one", Assert.Single(hist.messages).content);
    }

    [Fact]
    public void TwoConnectsOverlap_OneLinkKept_NoneLeftOpen()
    {
        using var env = new TestEnv();
        int closed = 0;
        // The server raises this event off the test thread, hence the interlocked increment.
        env.Server.SessionClosed += _ => System.Threading.Interlocked.Increment(ref closed);
        var m = env.NewManager();
        var first = m.ConnectAsync();
        // The second connect starts while the first is still under way.
        var second = m.ConnectAsync();
        Assert.True(TestEnv.Pump(first));
        Assert.True(TestEnv.Pump(second));

        Assert.NotNull(TestEnv.Pump(m.LoginAsync("alice")));
        Assert.Equal(0, TestEnv.Pump(m.RequestAsync(10, new ChatHistoryReq { channel = 1 }, 5000)).code);
        // the logout closes the one link in use; the other connect left none open behind it
        TestEnv.Pump(m.Client.DisconnectAsync());
        // Waits up to 5 s for the server to report two closed sessions after the logout.
        Assert.True(EngineLoop.RunUntil(() => closed == 2, 5f));
    }

    [Fact]
    public void TimedOutRequest_LateReplyDropped_NextGetsItsOwn()
    {
        using var env = new TestEnv();
        var held = HoldOp(env);
        var m = env.Login("alice");

        // With no reply within 300 ms, the request completes with code -1.
        var timedOut = TestEnv.Pump(m.RequestAsync(OpHeld, "first", 300));
        Assert.Equal(-1, timedOut.code);

        var next = m.RequestAsync(OpHeld, "second", 5000);
        // Both "first" and "second" reach the server on the same session, so either queued entry
        // can push the replies.
        EngineLoop.RunUntil(() => held.Count == 2, 5f);
        Assert.True(held.TryDequeue(out var s));
        // This stale reply arrives while "second" is pending and must not complete it.
        s.Push(OpHeld, "late reply of first");
        s.Push(OpHeld, "reply of second");
        Assert.Equal("\"reply of second\"", TestEnv.Pump(next).data);

        // the late reply comes while nothing is pending: the next request still gets its own
        Assert.Equal(-1, TestEnv.Pump(m.RequestAsync(OpHeld, "third", 300)).code);
        s.Push(OpHeld, "late reply of third");
        // Runs frames for 0.3 s so the late reply of "third" is handled while no request is
        // pending.
        EngineLoop.RunUntil(() => false, 0.3f);
        var fourth = m.RequestAsync(OpHeld, "fourth", 3000);
        // The queue holds "second", "third" and "fourth" here, because one entry was dequeued
        // earlier, giving a count of 3.
        EngineLoop.RunUntil(() => held.Count == 3, 5f);
        s.Push(OpHeld, "reply of fourth");
        Assert.Equal("\"reply of fourth\"", TestEnv.Pump(fourth).data);
    }

    [Fact]
    public void LinkDrop_FailsPendingAndQueued_RaisesOnDisconnected()
    {
        using var env = new TestEnv();
        var held = HoldOp(env);
        var m = env.Login("alice");
        bool dropped = false;
        m.Client.OnDisconnected += () => dropped = true;

        var inFlight = m.RequestAsync(OpHeld, "x", 10000);
        // This request waits behind the held one, so the link drop fails both a sent request and
        // an unsent one.
        var queued = m.RequestAsync(10, new ChatHistoryReq { channel = 1 }, 10000);
        EngineLoop.RunUntil(() => held.Count == 1, 5f);
        env.Server.Stop();

        Assert.Equal(-1, TestEnv.Pump(inFlight).code);
        Assert.Equal(-1, TestEnv.Pump(queued).code);
        EngineLoop.RunUntil(() => dropped, 5f);
        Assert.True(dropped);
        Assert.False(m.Connected);
        // A plain link drop shows no kick notice.
        Assert.Null(GameObject.Find("KickNoticeCanvas"));
    }

    [Fact]
    public void Chat_OtherClientReceives_HistoryAndServerErrors()
    {
        using var env = new TestEnv();
        env.Login("bob");
        // alice logs in last, and the message that arrives names her as its sender.
        env.Login("alice");
        var got = new List<ChatMessage>();
        var errors = new List<string>();
        List<ChatMessage> history = null;
        Action<ChatMessage> onMsg = got.Add;
        Action<string> onErr = errors.Add;
        Action<int, List<ChatMessage>> onHist = (ch, list) => history = list;
        ChatLogic.OnMessage += onMsg;
        ChatLogic.OnError += onErr;
        ChatLogic.OnHistory += onHist;
        try
        {
            // Surrounding spaces are trimmed, so "hello" is the content that arrives.
            ChatLogic.SendMessage(1, "  hello  ");
            EngineLoop.RunUntil(() => got.Count > 0, 5f);
            var m = Assert.Single(got);
            Assert.Equal("alice", m.senderName);
            Assert.Equal("hello", m.content);

            ChatLogic.RequestHistory(1);
            EngineLoop.RunUntil(() => history != null, 5f);
            Assert.Equal("hello", Assert.Single(history).content);

            // A private message to an unknown name produces a server error and no message.
            ChatLogic.SendMessage(5, "hi", "nobody");
            EngineLoop.RunUntil(() => errors.Count > 0, 5f);
            Assert.Equal(new[] { "对方不在线：nobody" }, errors);
            Assert.Single(got);
        }
        finally
        {
            ChatLogic.OnMessage -= onMsg;
            ChatLogic.OnError -= onErr;
            ChatLogic.OnHistory -= onHist;
        }
    }

    [Fact]
    public void ChatRules_ReachOnError()
    {
        // Without a server, input that passes the local checks fails with the not-connected error.
        using var env = new TestEnv(server: false);
        var errors = new List<string>();
        Action<string> onErr = errors.Add;
        ChatLogic.OnError += onErr;
        try
        {
            ChatLogic.SendMessage(1, "   ");
            // 201 characters is one over the limit.
            ChatLogic.SendMessage(1, new string('x', 201));
            ChatLogic.SendMessage(5, "hi", null);
            ChatLogic.SendMessage(3, "hi");
            ChatLogic.SendMessage(4, "hi");
            // Trimming leaves exactly 200 characters, which passes the length check, so this input
            // reaches the connection check.
            ChatLogic.SendMessage(1, " " + new string('x', 200) + " ");
            ChatLogic.RequestHistory(1);
        }
        finally { ChatLogic.OnError -= onErr; }
        Assert.Equal(new[]
        {
            "消息不能为空", "消息过长（上限 200 字）", "请选择或输入私聊对象的名字",
            "队伍/军团频道将在对应系统上线后开放", "队伍/军团频道将在对应系统上线后开放",
            "未连接服务器", "未连接服务器"
        }, errors);
    }

    [Fact]
    public void SecondLogin_KicksFirst_NoticeConfirmReturnsToLogin()
    {
        using var env = new TestEnv();
        var first = env.Login("carol");
        // Logging in with the same account drops the first link and raises the kick notice on the
        // first client.
        var second = env.Login("carol");
        EngineLoop.RunUntil(() => GameObject.Find("KickNoticeCanvas") != null, 5f);
        var canvas = GameObject.Find("KickNoticeCanvas");
        Assert.NotNull(canvas);
        Assert.False(first.Connected);
        Assert.True(second.Connected);
        Assert.Equal("你的账号已在其他设备登录，本机已退出。",
            canvas.transform.Find("Box/Message").GetComponent<TextMeshProUGUI>().text);

        int returned = 0;
        Action onReturn = () => returned++;
        NetManager.OnReturnToLogin += onReturn;
        try { canvas.transform.Find("Box/Confirm").GetComponent<Button>().onClick.Invoke(); }
        finally { NetManager.OnReturnToLogin -= onReturn; }
        Assert.Equal(1, returned);
        // Confirming the notice also clears the session's account id.
        Assert.Equal(0, NetSession.AccountId);
        // The canvas is destroyed only after a frame runs, so one tick comes before the null
        // check.
        EngineLoop.Tick(0.02f);
        Assert.Null(GameObject.Find("KickNoticeCanvas"));
    }
}
