/*
 * Computes an HMAC-SHA256 of the save JSON keyed by the session token, as 64 lowercase hex
 * characters (32 bytes, two digits each).
 */
using System.Security.Cryptography;
using System.Text;

namespace HunterNet
{
    /// <summary>
    /// 存档签名：HMAC-SHA256（密钥 = 本次登录的会话 token，内容 = 明文存档 JSON），小写十六进制。
    /// 服务端用同一会话的 token 复算，对不上就拒收，防止别的会话或篡改过的存档被写进云档。
    /// </summary>
    public static class SaveSigner
    {
        public static string Sign(string json)
        {
            // A null token or JSON is replaced by an empty string, so Sign never throws on null.
            byte[] key = Encoding.UTF8.GetBytes(NetSession.Token ?? "");
            using (var hmac = new HMACSHA256(key))
            {
                byte[] mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(json ?? ""));
                var sb = new StringBuilder(mac.Length * 2);
                foreach (byte b in mac) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
