/*
 * Encodes and decodes a binary message made of a 20-byte big-endian header followed by key/value
 * text fields, where each key and each value ends with a two-byte separator. Build turns numbered
 * fields into a complete message. ReadAsync reads one message from a stream, cuts its body with
 * Split and groups the values by numeric key in Fields, which First and All query. A key may
 * repeat, so each key maps to a list of values in arrival order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace YMSGPlugin
{
    public sealed class YmsgPacket
    {
        /// <summary>
        /// Written after every key and every value; Split assumes exactly two bytes.
        /// </summary>
        private static readonly byte[] Sep = { 0xC0, 0x80 };

        public ushort Version { get; set; }

        public ushort Vendor { get; set; }

        public ushort Service { get; set; }

        public uint Status { get; set; }

        public uint SessionId { get; set; }

        public Dictionary<int, List<string>> Fields { get; private set; }

        public YmsgPacket()
        {
            Version = 16;
            Fields = new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// Tries the keys in order: First(5, 7) falls back to key 7 only if key 5 has no values.
        /// Returns an empty string when none match.
        /// </summary>
        public string First(params int[] keys)
        {
            foreach (int key in keys)
            {
                List<string> values;
                if (Fields.TryGetValue(key, out values) && values.Count > 0) return values[0];
            }

            return string.Empty;
        }

        /// <summary>
        /// Values come back in arrival order; a missing key gives an empty sequence rather than
        /// null.
        /// </summary>
        public IEnumerable<string> All(int key)
        {
            List<string> values;
            return Fields.TryGetValue(key, out values) ? values : new string[0];
        }

        /// <summary>
        /// The header holds the signature, version, vendor, body length, service, status and
        /// session id in that order; the 16-bit length counts only the body. Key 1 with value 'bob'
        /// gives '1', separator, 'bob', separator: 8 body bytes.
        /// </summary>
        public static byte[] Build(ushort version, ushort vendor, ushort service, uint status, uint sessionId, IEnumerable<KeyValuePair<int, string>> fields)
        {
            byte[] body;
            using (MemoryStream bodyStream = new MemoryStream())
            {
                if (fields != null)
                {
                    foreach (KeyValuePair<int, string> pair in fields)
                    {
                        byte[] key = Encoding.UTF8.GetBytes(pair.Key.ToString());
                        byte[] value = Encoding.UTF8.GetBytes(pair.Value ?? string.Empty);
                        bodyStream.Write(key, 0, key.Length);
                        bodyStream.Write(Sep, 0, Sep.Length);
                        bodyStream.Write(value, 0, value.Length);
                        bodyStream.Write(Sep, 0, Sep.Length);
                    }
                }

                body = bodyStream.ToArray();
            }

            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(Encoding.ASCII.GetBytes("YMSG"), 0, 4);
                WriteBE(stream, version);
                WriteBE(stream, vendor);
                WriteBE(stream, (ushort)body.Length);
                WriteBE(stream, service);
                WriteBE(stream, status);
                WriteBE(stream, sessionId);
                stream.Write(body, 0, body.Length);
                return stream.ToArray();
            }
        }

        public static async Task<YmsgPacket> ReadAsync(Stream stream, CancellationToken ct)
        {
            // Header bytes: 0-3 signature, 4-5 version, 6-7 vendor, 8-9 body length, 10-11
            // service, 12-15 status, 16-19 session id.
            byte[] header = await ReadExactlyAsync(stream, 20, ct).ConfigureAwait(false);
            string signature = Encoding.ASCII.GetString(header, 0, 4);
            if (signature != "YMSG") throw new InvalidDataException("Invalid YMSG signature.");

            YmsgPacket packet = new YmsgPacket();
            packet.Version = ReadUInt16BE(header, 4);
            packet.Vendor = ReadUInt16BE(header, 6);
            packet.Service = ReadUInt16BE(header, 10);
            packet.Status = ReadUInt32BE(header, 12);
            packet.SessionId = ReadUInt32BE(header, 16);
            ushort length = ReadUInt16BE(header, 8);
            byte[] body = length > 0 ? await ReadExactlyAsync(stream, length, ct).ConfigureAwait(false) : new byte[0];
            List<byte[]> chunks = Split(body, Sep);
            // Chunks alternate key, value. An odd last chunk is dropped, and a pair whose key is
            // not an integer is skipped whole, so the pairs stay aligned.
            for (int i = 0; i + 1 < chunks.Count; i += 2)
            {
                int key;
                if (!int.TryParse(Encoding.UTF8.GetString(chunks[i]), out key)) continue;
                string value = Encoding.UTF8.GetString(chunks[i + 1]);
                List<string> bucket;
                if (!packet.Fields.TryGetValue(key, out bucket))
                {
                    bucket = new List<string>();
                    packet.Fields[key] = bucket;
                }

                bucket.Add(value);
            }

            return packet;
        }

        /// <summary>
        /// Keeps empty pieces between adjacent separators. Text after the last separator is kept
        /// only if it is non-empty, so a body that ends in a separator, as Build writes it, gives
        /// no empty trailing chunk: '1', Sep, Sep yields ['1', ''].
        /// </summary>
        private static List<byte[]> Split(byte[] data, byte[] sep)
        {
            List<byte[]> output = new List<byte[]>();
            int start = 0;
            // The bound keeps data[i + 1] in range; after a match, i++ plus the loop step moves
            // past both separator bytes.
            for (int i = 0; i <= data.Length - sep.Length; i++)
            {
                if (data[i] == sep[0] && data[i + 1] == sep[1])
                {
                    int len = i - start;
                    byte[] part = new byte[len];
                    Buffer.BlockCopy(data, start, part, 0, len);
                    output.Add(part);
                    start = i + sep.Length;
                    i++;
                }
            }

            if (start < data.Length)
            {
                int len = data.Length - start;
                byte[] part = new byte[len];
                Buffer.BlockCopy(data, start, part, 0, len);
                output.Add(part);
            }

            return output;
        }

        /// <summary>
        /// Loops because one ReadAsync may return fewer bytes than asked for. A zero read means the
        /// stream ended early and throws EndOfStreamException.
        /// </summary>
        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int len, CancellationToken ct)
        {
            byte[] buf = new byte[len];
            int off = 0;
            while (off < len)
            {
                int read = await stream.ReadAsync(buf, off, len - off, ct).ConfigureAwait(false);
                if (read <= 0) throw new EndOfStreamException();
                off += read;
            }

            return buf;
        }

        /// <summary>
        /// Writes the most significant byte first, matching the ReadUInt16BE and ReadUInt32BE
        /// readers.
        /// </summary>
        private static void WriteBE(Stream s, ushort value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)(value & 0xff));
        }

        private static void WriteBE(Stream s, uint value)
        {
            s.WriteByte((byte)((value >> 24) & 0xff));
            s.WriteByte((byte)((value >> 16) & 0xff));
            s.WriteByte((byte)((value >> 8) & 0xff));
            s.WriteByte((byte)(value & 0xff));
        }

        /// <summary>
        /// Reverses WriteBE: bytes 0x01 0x02 give 258.
        /// </summary>
        private static ushort ReadUInt16BE(byte[] b, int off)
        {
            return (ushort)((b[off] << 8) | b[off + 1]);
        }

        private static uint ReadUInt32BE(byte[] b, int off)
        {
            return ((uint)b[off] << 24) | ((uint)b[off + 1] << 16) | ((uint)b[off + 2] << 8) | b[off + 3];
        }
    }
}
