/*
 * Builds DER encodings by wrapping already-encoded parts in a tag and a length, so the helpers
 * nest: a Sequence of an Oid, a Null and an OctetString gives one complete structure. Tlv is where
 * every length is encoded, and every helper except Null, which returns fixed bytes, goes through
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace EldeLio.Setup {
    /// <summary>
    /// The smallest DER writer that an X.509 certificate and a CMS SignedData message need.
    /// </summary>
    static class Der {
        public static byte[] Tlv(byte tag, params byte[][] parts) {
            byte[] body = parts.SelectMany(p => p).ToArray();
            MemoryStream m = new MemoryStream();
            m.WriteByte(tag);
            if (body.Length < 128) m.WriteByte((byte)body.Length);
            else {
                List<byte> len = new List<byte>();
                // Long-form length uses the fewest big-endian bytes, with the count in the low
                // bits of the first length byte: 300 gives 0x82 0x01 0x2C.
                for (int n = body.Length; n > 0; n >>= 8) len.Insert(0, (byte)(n & 0xFF));
                m.WriteByte((byte)(0x80 | len.Count));
                m.Write(len.ToArray(), 0, len.Count);
            }
            m.Write(body, 0, body.Length);
            return m.ToArray();
        }
        public static byte[] Sequence(params byte[][] parts) { return Tlv(0x30, parts); }
        public static byte[] Set(params byte[][] parts) { return Tlv(0x31, parts); }
        public static byte[] Null() { return new byte[] { 0x05, 0x00 }; }
        public static byte[] Utf8(string value) { return Tlv(0x0C, Encoding.UTF8.GetBytes(value)); }
        public static byte[] Printable(string value) { return Tlv(0x13, Encoding.ASCII.GetBytes(value)); }
        public static byte[] OctetString(byte[] value) { return Tlv(0x04, value); }
        /// <summary>
        /// The leading 0x00 says that no bits of the last byte are unused.
        /// </summary>
        public static byte[] BitString(byte[] value) { return Tlv(0x03, new byte[] { 0x00 }, value); }
        public static byte[] Context(int number, params byte[][] parts) { return Tlv((byte)(0xA0 | number), parts); }

        /// <summary>A non-negative serial number, exactly as DER encodes an unsigned integer.</summary>
        public static byte[] UnsignedInteger(byte[] bigEndian) {
            int start = 0;
            while (start < bigEndian.Length - 1 && bigEndian[start] == 0) start++;
            byte[] body = bigEndian.Skip(start).ToArray();
            // A set high bit would make the value read as negative, so a zero is prepended: 0x80
            // becomes 02 02 00 80.
            if ((body[0] & 0x80) != 0) body = new byte[] { 0 }.Concat(body).ToArray();
            return Tlv(0x02, body);
        }

        public static byte[] Oid(string dotted) {
            ulong[] arc = dotted.Split('.').Select(ulong.Parse).ToArray();
            // The first two arcs share one byte: 1.2 gives 42.
            List<byte> body = new List<byte> { (byte)(arc[0] * 40 + arc[1]) };
            foreach (ulong value in arc.Skip(2)) {
                List<byte> group = new List<byte> { (byte)(value & 0x7F) };
                // Each later arc is written in base 128, with the high bit set on every byte
                // except the last: 840 gives 0x86 0x48.
                for (ulong rest = value >> 7; rest > 0; rest >>= 7) group.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                body.AddRange(group);
            }
            return Tlv(0x06, body.ToArray());
        }
    }
}
