/*
 * Tests DreameMap.rooms, which reads a map file and returns its rooms as number and name pairs.
 * Both tests build the same small zlib-compressed map in memory. The map is passed either as plain
 * base64 or as AES-encrypted URL-safe base64 followed by a comma and its key text, and both forms
 * must give the same rooms. Unreadable input must give an empty list and report one message per
 * failure through the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Devices;
using Xunit;

namespace Dreame.Tests {

    public class DreameMapTests {

        // a map 3 wide, 2 high, with rooms 1 (named) and 2 (unnamed)
        private static byte[] map() {
            // Of the 27 header bytes, only byte 19 (width 3) and byte 21 (height 2) are set, which
            // sizes the six pixel bytes written next.
            byte[] header = new byte[27];
            header[19] = 3;
            header[21] = 2;
            // Room names in seg_inf are base64 of UTF-8, so the umlaut checks the decoding. Room 2
            // has no name and is expected back as "Room 2".
            string json = "{\"seg_inf\":{\"1\":{\"name\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Küche")) + "\"},\"2\":{}}}";
            MemoryStream raw = new MemoryStream();
            // Passing true leaves raw open after the ZLibStream is disposed, and disposing it
            // writes the compressed tail before ToArray reads the bytes.
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true)) {
                z.Write(header);
                z.Write(new byte[] { 1, 1, 0, 2, 2, 0 });
                z.Write(Encoding.UTF8.GetBytes(json));
            }
            return raw.ToArray();
        }

        // the map encrypted for key text "secret" and code "r2228", URL-safe base64 without padding
        private static string keyed() {
            using (Aes aes = Aes.Create()) {
                // The key is the SHA-256 of the key text, giving 32 bytes for AES-256. The IV is
                // the MD5 of the model code, giving one 16-byte block.
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("secret"));
                string data = Convert.ToBase64String(aes.EncryptCbc(map(), MD5.HashData(Encoding.UTF8.GetBytes("r2228"))));
                return data.TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        [Fact]
        public void ReadsPlainAndKeyedFiles() {
            List<Tuple<int, string>> expected = new List<Tuple<int, string>> { Tuple.Create(1, "Küche"), Tuple.Create(2, "Room 2") };
            Assert.Equal(expected, DreameMap.rooms(Convert.ToBase64String(map()), "r2228", null));
            Assert.Equal(expected, DreameMap.rooms(keyed() + ",secret", "r2228", null));
        }

        [Fact]
        public void GarbageGivesNoRooms() {
            List<string> said = new List<string>();
            Assert.Empty(DreameMap.rooms("not a map", "r2228", said.Add));
            // Only the first 20 bytes of the compressed map, so the stream ends early.
            Assert.Empty(DreameMap.rooms(Convert.ToBase64String(map(), 0, 20), "r2228", said.Add));
            // The wrong key text "other" must fail to decrypt or decompress, not throw.
            Assert.Empty(DreameMap.rooms(keyed() + ",other", "r2228", said.Add));
            // Each of the three bad inputs is reported exactly once.
            Assert.Equal(3, said.Count);
        }
    }
}
