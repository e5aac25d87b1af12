/*
 * Reads and validates a small JSON device package holding a device UUID, a 64-hex-digit token and
 * a packing time. It can come from a standalone file through Load or from a block appended to a
 * larger file through ReadAttached, and both paths end in Parse. Every failure, whatever its
 * cause, is rethrown as the same InvalidOperationException, so callers see one message. Load
 * always zeroes its buffer, ReadAttached zeroes its buffer on failure, and Clear drops the token
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TelroBex {
    public sealed class DevicePackage {
        /// <summary>
        /// Caps file length, attached block length and the serializer's MaxJsonLength alike.
        /// </summary>
        public const int MaximumBytes = 4096;

        public string DeviceUuid { get; private set; }
        public string Token { get; private set; }
        public string PackedAt { get; private set; }

        private static InvalidOperationException Invalid() {
            return new InvalidOperationException("专属安装包配置不完整或已损坏，请重新下载。");
        }

        public static DevicePackage Parse(byte[] bytes) {
            try {
                // Two bytes is the shortest possible JSON object, "{}".
                if (bytes == null || bytes.Length < 2 || bytes.Length > MaximumBytes) throw Invalid();
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 4 };
                Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(bytes));
                // Exactly four keys are accepted, so any extra or missing field is rejected, and
                // schema must be the number 1, not the string "1".
                if (data == null || data.Count != 4 || !new[]{"schema", "device_uuid", "device_token", "packed_at"}.All(data.ContainsKey)
                    || !(data["schema"] is int) || (int)data["schema"] != 1) throw Invalid();
                string uuid = data["device_uuid"] as string;
                string token = data["device_token"] as string;
                string packedAt = data["packed_at"] as string;
                DateTimeOffset stamp;
                // The UUID must be non-empty, untrimmed-free, free of control characters and at
                // most 128 UTF-8 bytes. The token must be exactly 64 lowercase hex characters,
                // with \z rejecting the trailing newline that $ would allow. packed_at must have
                // minute precision and an offset of exactly +08:00.
                if (string.IsNullOrEmpty(uuid) || uuid != uuid.Trim() || Encoding.UTF8.GetByteCount(uuid) > 128 || uuid.Any(char.IsControl)
                    || token == null || !Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z") || packedAt == null
                    || !DateTimeOffset.TryParseExact(packedAt, "yyyy-MM-dd'T'HH:mmzzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp)
                    || stamp.Offset != TimeSpan.FromHours(8)) throw Invalid();
                return new DevicePackage { DeviceUuid = uuid, Token = token, PackedAt = packedAt };
            } catch { throw Invalid(); }
        }

        public static DevicePackage Load(string path) {
            try {
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // Length is checked before allocating, so the (int) cast below is within range
                    // and the buffer never exceeds MaximumBytes.
                    if (input.Length < 2 || input.Length > MaximumBytes) throw Invalid();
                    byte[] bytes = new byte[(int)input.Length];
                    // The finally block zeroes the buffer after Parse has built its strings,
                    // whether parsing succeeds or throws.
                    try { ReadExactly(input, bytes); return Parse(bytes); }
                    finally { Array.Clear(bytes, 0, bytes.Length); }
                }
            } catch { throw Invalid(); }
        }

        private static void ReadExactly(Stream input, byte[] bytes) {
            int offset = 0;
            int read;
            while (offset < bytes.Length && (read = input.Read(bytes, offset, bytes.Length - offset)) > 0) offset += read;
            // A stream that ends early leaves offset short, and the read is rejected.
            if (offset != bytes.Length) throw Invalid();
        }

        // Footer: the little-endian JSON length, a 32-byte SHA-256 over the JSON, then the magic.
        public const int FooterBytes = 44;

        /// <summary>
        /// Footer offsets are 0-3 for the length, 4-35 for the digest and 36-43 for the 8-byte
        /// ASCII magic. At least 100000 bytes must precede the JSON.
        /// </summary>
        public static byte[] ReadAttached(string path) {
            byte[] bytes = null;
            try {
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // The file must be between 100044 and 32000000 bytes long.
                    if (input.Length < 100000 + FooterBytes || input.Length > 32000000) throw Invalid();
                    input.Position = input.Length - FooterBytes;
                    byte[] footer = new byte[FooterBytes];
                    ReadExactly(input, footer);
                    // The magic is checked before the length field is trusted.
                    if (Encoding.ASCII.GetString(footer, 36, 8) != "PCDEVEX1") throw Invalid();
                    // The little-endian length is assembled byte by byte; footer bytes 0x2C 0x01
                    // 0x00 0x00 give 0x012C = 300.
                    uint length = (uint)footer[0] | ((uint)footer[1] << 8) | ((uint)footer[2] << 16) | ((uint)footer[3] << 24);
                    // The subtraction is done in long, and the 100000-byte floor keeps the seek
                    // below after the start of the file.
                    if (length < 2 || length > MaximumBytes || input.Length - FooterBytes - length < 100000) throw Invalid();
                    input.Position = input.Length - FooterBytes - length;
                    bytes = new byte[length];
                    ReadExactly(input, bytes);
                    using (SHA256 sha = SHA256.Create()) {
                        byte[] digest = sha.ComputeHash(bytes);
                        int difference = 0;
                        // Every byte difference is ORed instead of returning at the first
                        // mismatch, so timing does not reveal where the digests diverge.
                        for (int i = 0; i < 32; i++) difference |= digest[i] ^ footer[4 + i];
                        if (difference != 0) throw Invalid();
                    }
                    // Parse runs only to validate; the raw bytes are returned, and the caller must
                    // clear them.
                    Parse(bytes);
                    return bytes;
                }
            } catch {
                // Zeroes the JSON copy before rethrowing, so a rejected block does not linger in
                // memory.
                if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
                throw Invalid();
            }
        }
        /// <summary>
        /// Only the token reference is dropped; DeviceUuid and PackedAt keep their values.
        /// </summary>
        public void Clear() { Token = null; }
    }
}
