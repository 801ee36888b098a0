/*
 * Validates and sends chat messages, fetches a channel's history, and turns server pushes into
 * events. Sending and history each make one RequestAsync call with a 6000 ms timeout. Results go
 * out through three static events: OnMessage for pushed messages, OnHistory for fetched lists, and
 * OnError for local validation failures or a nonzero response code. A successful send raises no
 * event here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HunterNet;

/// <summary>
/// 聊天：发 / 收 / 历史 + 频道名字。
///   收：服务端推送的聊天消息 -> HandlePush -> OnMessage 事件，UI 自己订阅。
///   发：给聊天面板用——SendMessage()；
///   历史：RequestHistory() 拉取一个频道的历史 -> OnHistory 事件。
/// </summary>
public static class ChatLogic
{
    /// <summary>
    /// Channel numbers are sent in requests and mapped to display names by ChannelName; any other
    /// value is shown as unknown.
    /// </summary>
    const int ChannelWorld   = 1;
    const int ChannelLocal   = 2;
    const int ChannelTeam    = 3;
    const int ChannelClan    = 4;
    const int ChannelPrivate = 5;

    /// <summary>
    /// Op codes passed to RequestAsync to select the server handler.
    /// </summary>
    const int OpChatSend    = 9;
    const int OpChatHistory = 10;

    /// <summary>频道名字（给 UI 用）</summary>
    public static string ChannelName(int channel)
    {
        switch (channel)
        {
            case ChannelWorld:   return "世界";
            case ChannelLocal:   return "区服";
            case ChannelTeam:    return "队伍";
            case ChannelClan:    return "军团";
            case ChannelPrivate: return "私聊";
            default:             return "未知";
        }
    }

    /// <summary>收到一条新消息。UI 订阅做界面刷新。</summary>
    public static event Action<HunterNet.ChatMessage> OnMessage;

    /// <summary>发送失败时回调错误文本（UI 决定是提示玩家还是静默吞掉）。</summary>
    public static event Action<string> OnError;

    /// <summary>历史消息到了。UI 把它填进对应频道的本地队列。</summary>
    public static event Action<int, List<HunterNet.ChatMessage>> OnHistory;

    /// <summary>给聊天面板调用：发一条消息。
    /// 世界/区服：targetName 传 null；私聊：targetName 传对方名字。</summary>
    public static async void SendMessage(int channel, string content, string targetName = null)
    {
        // Null content is treated as empty. The 200-character limit is checked after trimming, so
        // surrounding spaces do not count.
        string text = (content ?? "").Trim();
        if (text.Length == 0) { OnError?.Invoke("消息不能为空"); return; }
        if (text.Length > 200) { OnError?.Invoke("消息过长（上限 200 字）"); return; }
        if (channel == ChannelPrivate && string.IsNullOrWhiteSpace(targetName))
        { OnError?.Invoke("请选择或输入私聊对象的名字"); return; }
        // Team and clan channels are rejected locally, before any connection check or request.
        if (channel == ChannelTeam || channel == ChannelClan)
        { OnError?.Invoke("队伍/军团频道将在对应系统上线后开放"); return; }

        var mgr = HunterNet.NetManager.Instance;
        if (mgr == null || !mgr.Connected) { OnError?.Invoke("未连接服务器"); return; }

        var resp = await mgr.RequestAsync(OpChatSend, new HunterNet.ChatSendReq
        {
            channel = channel,
            target  = channel == ChannelPrivate ? (targetName ?? "").Trim() : null,
            content = text
        }, 6000);
        // Only failures reach the caller, as resp.msg through OnError.
        if (resp.code != 0)
            OnError?.Invoke(resp.msg);
    }

    /// <summary>拉一次某个频道的历史。</summary>
    public static async void RequestHistory(int channel)
    {
        var mgr = HunterNet.NetManager.Instance;
        if (mgr == null || !mgr.Connected) { OnError?.Invoke("未连接服务器"); return; }

        var resp = await mgr.RequestAsync(OpChatHistory, new HunterNet.ChatHistoryReq
        {
            channel = channel
        }, 6000);
        if (resp.code != 0)
        {
            OnError?.Invoke("拉取历史失败：" + resp.msg);
            return;
        }
        var parsed = JsonUtility.FromJson<HunterNet.ChatHistoryResult>(resp.data);
        // A missing messages array still produces an empty list, so OnHistory subscribers always
        // receive a non-null list.
        var list   = parsed != null && parsed.messages != null
                        ? new List<HunterNet.ChatMessage>(parsed.messages)
                        : new List<HunterNet.ChatMessage>();
        OnHistory?.Invoke(channel, list);
    }

    /// <summary>聊天消息推送：解析后触发 OnMessage。</summary>
    public static void HandlePush(HunterNet.NetMsg msg)
    {
        try
        {
            // Parse errors are caught and logged, and a null result is dropped, so a bad push
            // never reaches OnMessage subscribers.
            var message = JsonUtility.FromJson<HunterNet.ChatMessage>(msg.data);
            if (message == null) return;
            OnMessage?.Invoke(message);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[ChatLogic] 解析推送失败：" + e.Message);
        }
    }
}
