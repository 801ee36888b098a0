/*
 * Request body carrying the new display name to set.
 */
using System;

namespace HunterNet
{
    /// <summary>修改显示名请求。</summary>
    [Serializable]
    public class SetDisplayNameReq
    {
        public string name;
    }
}
