/*
 * Checks YmsgPacket's wire format in three ways: Build output compared byte for byte, a round trip
 * through ReadAsync, and rejection of a wrong signature.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace YMSGPlugin.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Key 5 repeats and key 14 has an empty value, so a round trip must keep both values of
        /// one key in order and must not drop an empty field.
        /// </summary>
        static List<KeyValuePair<int, string>> Fields()
        {
            return new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(1, "alice"),
                new KeyValuePair<int, string>(5, "bob"),
                new KeyValuePair<int, string>(5, "carol"),
                new KeyValuePair<int, string>(14, ""),
            };
        }

        [Fact]
        public void BuildWritesTheBigEndianHeaderAndSeparatedFields()
        {
            byte[] data = YmsgPacket.Build(17, 0x0102, 0x004B, 0x01020304, 0x0A0B0C0D, new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>(1, "ab"),
                new KeyValuePair<int, string>(14, ""),
            });

            // A 20-byte header follows: YMSG, version 17, vendor, a body length of 13, service,
            // status and session id, all big-endian. The 13 is 1+2 for key 1, 2+2 for ab, 2+2 for
            // key 14 and 0+2 for its empty value, since every key and value ends in 0xC0 0x80.
            byte[] expected =
            {
                (byte)'Y', (byte)'M', (byte)'S', (byte)'G', 0x00, 0x11, 0x01, 0x02, 0x00, 13, 0x00, 0x4B,
                0x01, 0x02, 0x03, 0x04, 0x0A, 0x0B, 0x0C, 0x0D,
                (byte)'1', 0xC0, 0x80, (byte)'a', (byte)'b', 0xC0, 0x80, (byte)'1', (byte)'4', 0xC0, 0x80, 0xC0, 0x80,
            };
            Assert.Equal(expected, data);
        }

        [Fact]
        public async Task ReadAsyncReadsBackRepeatedKeysAndEmptyValues()
        {
            MemoryStream stream = new MemoryStream(YmsgPacket.Build(17, 3, 0x0006, 1, 42, Fields()));

            YmsgPacket packet = await YmsgPacket.ReadAsync(stream, CancellationToken.None);

            Assert.Equal(17, packet.Version);
            Assert.Equal(3, packet.Vendor);
            Assert.Equal(0x0006, packet.Service);
            Assert.Equal(1u, packet.Status);
            Assert.Equal(42u, packet.SessionId);
            Assert.Equal(new[] { "bob", "carol" }, packet.All(5));
            Assert.Empty(packet.All(99));
            // Key 99 is absent, so First moves on to the next key given, 1, before reaching 5.
            Assert.Equal("alice", packet.First(99, 1, 5));
            Assert.True(packet.Fields.ContainsKey(14));
            Assert.Equal(string.Empty, packet.First(14));
        }

        [Fact]
        public async Task ReadAsyncRejectsABadSignature()
        {
            byte[] data = YmsgPacket.Build(17, 0, 0x0006, 0, 0, Fields());
            // Only the first signature byte changes; the length and fields stay valid.
            data[0] = (byte)'X';

            await Assert.ThrowsAsync<InvalidDataException>(() => YmsgPacket.ReadAsync(new MemoryStream(data), CancellationToken.None));
        }
    }
}
