/*
 * Serializable request and reply shapes for the trading market: paged and filtered listing,
 * posting, buying or withdrawing, and server pushes.
 */
using System;

/// <summary>交易行挂单。</summary>
[Serializable]
public class MarketItemDto
{
    public long id;
    /// <summary>
    /// The item travels as JSON text, with its name, colour and category sent alongside for display
    /// and filtering.
    /// </summary>
    public string itemJson;
    public string itemName;
    public int itemColor;
    public int category;
    public long price;
    public int currency;
    public string sellerName;
    public string expireAt;
}

/// <summary>交易行列表请求（分页、筛选）。</summary>
[Serializable]
public class MarketListReq
{
    public int page;
    public int size;
    public int filter;
    public string keyword;
    public int category;
}

[Serializable]
public class MarketListResult
{
    public MarketItemDto[] list;
    public int total;
    /// <summary>
    /// Paging info returned beside the current page's listings.
    /// </summary>
    public int pages;
    public int page;
}

/// <summary>上架请求。</summary>
[Serializable]
public class MarketOnSellReq
{
    public string itemJson;
    public string itemName;
    public int itemColor;
    public int category;
    public long price;
    public int currency;
    /// <summary>
    /// Listing lifetime is sent in hours; listings report their expiry as text in expireAt.
    /// </summary>
    public int expireHours;
}

/// <summary>对某个挂单的操作（购买 / 下架）。</summary>
[Serializable]
public class MarketOpReq
{
    public long id;
}

/// <summary>交易行推送。</summary>
[Serializable]
public class MarketPushMsg
{
    public int action;
    public string text;
}
