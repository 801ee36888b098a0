/*
 * Request and reply shapes for the paged mail list and for claiming mail.
 */
using System;

/// <summary>邮件列表请求（分页）。</summary>
[Serializable]
public class MailListReq
{
    public int page;
    public int size;
}

/// <summary>一键领取当前页邮件。</summary>
[Serializable]
public class MailClaimAllReq
{
    public int page;
    public int size;
}

/// <summary>领取结果：本次领到的邮件。</summary>
[Serializable]
public class MailClaimResult
{
    public MailDto[] claimed;
}

[Serializable]
public class MailDto
{
    public long id;
    public string title;
    public string rewardJson;
    public string rewardText;
    public bool claimed;
    /// <summary>
    /// The timestamp stays a string; nothing here parses it.
    /// </summary>
    public string createdAt;
}
