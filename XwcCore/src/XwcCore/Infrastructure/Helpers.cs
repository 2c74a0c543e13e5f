/*
 * Extension helpers that pack any object as Base64-wrapped JSON and unpack it again, and that hash
 * UTF-8 text with MD5 or SHA-1 into lowercase hex through the shared byte-to-hex routine.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms.Internals;
using System;

namespace RalvoTo.Xwc.Core.Infrastructure
{
    public static class Helpers
    {
        public static string B64Json(this object data, bool uriEncode = false)
        {
            var json = JsonConvert.SerializeObject(data);
            // Escaping happens before the Base64 step, so FromB64Json must be called with the same
            // flag to undo it.
            if (uriEncode)
                json = Uri.EscapeDataString(json);
            return System.Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        public static T FromB64Json<T>(this string b64Json, bool uriEncoded = false)
        {
            var json = Encoding.UTF8.GetString(System.Convert.FromBase64String(b64Json));
            if (uriEncoded)
                json = Uri.UnescapeDataString(json);

            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string GetMd5(this string s)
        {
            using MD5 md5 = MD5.Create();
            return HexStringFromBytes(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        public static string GetSha1(this string s)
        {
            using var sha1 = SHA1.Create();
            var bytes = Encoding.UTF8.GetBytes(s);
            return HexStringFromBytes(sha1.ComputeHash(bytes));
        }

        public static string HexStringFromBytes(this IEnumerable<byte> bytes)
        {
            var sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff"; MD5
            // yields 32 characters and SHA-1 yields 40.
            bytes.ForEach(b => sb.Append(b.ToString("x2")));
            return sb.ToString();
        }
    }
}
