using System;

namespace HunterNet
{
    // 云存档协议 DTO（op 7 存档 / op 8 读档，字段名与服务端约定一致）

    /// <summary>读档请求：zip=1 表示客户端能收压缩包。</summary>
    [Serializable]
    public class LoadArchiveReq
    {
        public int zip;
    }

    /// <summary>读档回包：exists=false 为新账号；zip=1 时 data 是 SaveCodec 压缩包。</summary>
    [Serializable]
    public class LoadArchiveResult
    {
        public bool exists;
        public string data;
        public int zip;
    }

    /// <summary>存档请求：sign 按明文 JSON 计算；zip=1 时 data 是 SaveCodec 压缩包。</summary>
    [Serializable]
    public class SaveArchiveReq
    {
        public long accountId;
        public string data;
        public int gold;
        public int level;
        public string sign;
        public int zip;
    }
}
