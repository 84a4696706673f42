using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// Reads the rooms out of a robot's map file, "data" or "data,key".
    /// data is base64 (URL-safe alphabet accepted, padding optional) of zlib-compressed bytes.
    /// With a key the bytes are first decrypted: AES-256-CBC, PKCS7,
    /// key = SHA-256(UTF-8(key text)), IV = MD5(UTF-8(code)).
    /// Inflated: a 27-byte header (grid width uint16 little-endian at 19, height at 21),
    /// width*height grid bytes, then UTF-8 JSON whose "seg_inf" maps each room id to an
    /// entry with a base64 "name".
    /// </summary>
    public static class DreameMap {

        /// <summary>
        /// The rooms (id, name); empty, and said through console, when the file cannot be read.
        /// </summary>
        public static List<Tuple<int, string>> rooms(string file, string code, Action<string> console) {
            List<Tuple<int, string>> list = new List<Tuple<int, string>>();
            try {
                string data = file.Trim(), key = string.Empty;
                int comma = data.IndexOf(',');
                if (comma >= 0) {
                    key = data.Substring(comma + 1);
                    data = data.Substring(0, comma);
                }
                byte[] bytes = unbase(data);
                if (key.Length > 0) {
                    using (Aes aes = Aes.Create()) {
                        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                        bytes = aes.DecryptCbc(bytes, MD5.HashData(Encoding.UTF8.GetBytes(code)), PaddingMode.PKCS7);
                    }
                }
                MemoryStream raw = new MemoryStream();
                using (ZLibStream z = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress)) {
                    z.CopyTo(raw);
                }
                bytes = raw.ToArray();
                int start = 27 + BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(19)) * BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(21));
                JObject json = JObject.Parse(Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
                foreach (JProperty b in ((JObject)json["seg_inf"]).Properties()) {
                    string name = Encoding.UTF8.GetString(unbase(DreameText.str(b.Value["name"])));
                    list.Add(Tuple.Create(int.Parse(b.Name, CultureInfo.InvariantCulture), name.Length > 0 ? name : "Room " + b.Name));
                }
            } catch (Exception e) {
                console?.Invoke("DreameMap.rooms: unreadable map, " + e.Message);
                list.Clear();
            }
            return list;
        }

        private static byte[] unbase(string b) {
            b = b.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
        }
    }
}
