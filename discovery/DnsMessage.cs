/*
 * Encodes and decodes the DNS messages used by mDNS discovery. ToBytes writes a header with a zero
 * id, then the questions, then every record as an answer, all with class IN. Each record's data is
 * built in a separate stream so its length can be written ahead of it. Parse walks the header
 * counts and reads each name through ReadName and each 16-bit field through ReadShort; both throw
 * InvalidDataException when the data runs out. Multi-byte fields are big-endian, and a record of a
 * type other than the four listed keeps only its name, type and TTL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace TALDEZA.LanviNix.Discovery
{
    /// <summary>
    /// One resource record of the kinds DNS-SD uses: PTR and SRV (Target, Port), TXT (Texts) and
    /// A (Address).
    /// </summary>
    internal class DnsRecord
    {
        public string Name;
        public ushort Type;
        public uint Ttl;
        /// <summary>
        /// For PTR, the instance name the record points to; for SRV, the host name.
        /// </summary>
        public string Target;
        public ushort Port;
        public List<string> Texts = new List<string>();
        /// <summary>
        /// Parse sets this only when the A record carries exactly four bytes.
        /// </summary>
        public IPAddress Address;
    }

    /// <summary>
    /// A DNS message (RFC 1035) as mDNS and DNS-SD carry it over UDP (RFC 6762, 6763). Names are
    /// written uncompressed and read with compression pointers followed.
    /// </summary>
    internal class DnsMessage
    {
        /// <summary>
        /// DNS type codes; only these four have their record data encoded or decoded.
        /// </summary>
        public const ushort A = 1, PTR = 12, TXT = 16, SRV = 33;

        public bool IsResponse;
        /// <summary>
        /// Each question is a name with a query type; the class is always written as 1.
        /// </summary>
        public List<KeyValuePair<string, ushort>> Questions = new List<KeyValuePair<string, ushort>>();
        /// <summary>
        /// ToBytes writes all of these as answers; Parse fills it with answer, authority and
        /// additional records in wire order.
        /// </summary>
        public List<DnsRecord> Records = new List<DnsRecord>();

        public byte[] ToBytes()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Header: id 0, flags, then the question, answer, authority and additional counts; the
            // last two are always 0 here.
            WriteShort(w, 0);
            // 0x8400 sets the response (QR) and authoritative-answer (AA) bits; a query has every
            // flag clear.
            WriteShort(w, (ushort)(IsResponse ? 0x8400 : 0));
            WriteShort(w, (ushort)Questions.Count);
            WriteShort(w, (ushort)Records.Count);
            WriteShort(w, 0);
            WriteShort(w, 0);
            foreach (var q in Questions)
            {
                WriteName(w, q.Key);
                WriteShort(w, q.Value);
                WriteShort(w, 1);
            }
            foreach (var r in Records)
            {
                WriteName(w, r.Name);
                WriteShort(w, r.Type);
                WriteShort(w, 1);
                // The 32-bit TTL goes out as two big-endian halves, e.g. 120 writes 00 00 then 00
                // 78.
                WriteShort(w, (ushort)(r.Ttl >> 16));
                WriteShort(w, (ushort)r.Ttl);
                // Record data is built in its own stream because the length field comes before it.
                var data = new MemoryStream();
                var dw = new BinaryWriter(data);
                switch (r.Type)
                {
                    case PTR:
                        WriteName(dw, r.Target);
                        break;
                    case SRV:
                        // SRV priority and weight are both written as 0, ahead of the port.
                        WriteShort(dw, 0);
                        WriteShort(dw, 0);
                        WriteShort(dw, r.Port);
                        WriteName(dw, r.Target);
                        break;
                    case TXT:
                        foreach (var text in r.Texts)
                        {
                            var bytes = Encoding.UTF8.GetBytes(text);
                            // Each TXT string is prefixed by its UTF-8 byte count in a single
                            // byte.
                            dw.Write((byte)bytes.Length);
                            dw.Write(bytes);
                        }
                        break;
                    case A:
                        dw.Write(r.Address.GetAddressBytes());
                        break;
                }
                // A type outside the four cases writes empty data with a length of 0.
                WriteShort(w, (ushort)data.Length);
                w.Write(data.ToArray());
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the questions and every record of the answer, authority and additional sections.
        /// Throws on a truncated or malformed message.
        /// </summary>
        public static DnsMessage Parse(byte[] data)
        {
            // Bit 0x80 of the third byte is the QR flag; a message shorter than three bytes throws
            // IndexOutOfRangeException here.
            var msg = new DnsMessage { IsResponse = (data[2] & 0x80) != 0 };
            int pos = 12;
            int questions = ReadShort(data, 4);
            // Answer, authority and additional records share one layout, so they are read as a
            // single run.
            int records = ReadShort(data, 6) + ReadShort(data, 8) + ReadShort(data, 10);
            for (int i = 0; i < questions; i++)
            {
                var name = ReadName(data, ref pos);
                msg.Questions.Add(new KeyValuePair<string, ushort>(name, (ushort)ReadShort(data, pos)));
                // Skips the two-byte type already read and the two-byte class.
                pos += 4;
            }
            for (int i = 0; i < records; i++)
            {
                var r = new DnsRecord { Name = ReadName(data, ref pos), Type = (ushort)ReadShort(data, pos) };
                // The TTL is rebuilt from its two halves; the int shift can go negative, but the
                // cast to uint keeps the bits.
                r.Ttl = (uint)(ReadShort(data, pos + 4) << 16 | ReadShort(data, pos + 6));
                int length = ReadShort(data, pos + 8);
                // Moves past type, class, TTL and data length (2+2+4+2 bytes) to the start of the
                // record data.
                pos += 10;
                int end = pos + length;
                if (end > data.Length)
                {
                    throw new InvalidDataException("Truncated record");
                }
                // The data is read through at so that pos can jump straight to end afterwards,
                // whatever the data held.
                int at = pos;
                switch (r.Type)
                {
                    case PTR:
                        r.Target = ReadName(data, ref at);
                        break;
                    case SRV:
                        // Skips priority and weight (4 bytes) to reach the port; the target name
                        // starts at offset 6.
                        r.Port = (ushort)ReadShort(data, at + 4);
                        at += 6;
                        r.Target = ReadName(data, ref at);
                        break;
                    case TXT:
                        while (at < end)
                        {
                            int len = data[at++];
                            // A string whose length byte runs past the record end is cut off at
                            // end, and the loop then stops because at has passed end.
                            r.Texts.Add(Encoding.UTF8.GetString(data, at, Math.Min(len, end - at)));
                            at += len;
                        }
                        break;
                    case A:
                        // Only a four-byte IPv4 address is taken; any other length leaves Address
                        // null.
                        if (length == 4)
                        {
                            var bytes = new byte[4];
                            Array.Copy(data, pos, bytes, 0, 4);
                            r.Address = new IPAddress(bytes);
                        }
                        break;
                }
                // Names inside record data may jump through pointers, so resetting to end keeps
                // the next record aligned.
                pos = end;
                msg.Records.Add(r);
            }
            return msg;
        }

        private static void WriteShort(BinaryWriter w, ushort value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        private static void WriteName(BinaryWriter w, string name)
        {
            // Leading and trailing dots are trimmed, so "a.local." and "a.local" encode the same;
            // each label gets a length byte, and a zero byte ends the name.
            foreach (var label in name.Trim('.').Split('.'))
            {
                var bytes = Encoding.UTF8.GetBytes(label);
                w.Write((byte)bytes.Length);
                w.Write(bytes);
            }
            w.Write((byte)0);
        }

        private static int ReadShort(byte[] data, int pos)
        {
            if (pos + 2 > data.Length)
            {
                throw new InvalidDataException("Truncated message");
            }
            return data[pos] << 8 | data[pos + 1];
        }

        /// <summary>
        /// Follows compression pointers; pos ends after the name where it first stood. A pointer
        /// chain longer than the message is refused.
        /// </summary>
        private static string ReadName(byte[] data, ref int pos)
        {
            var labels = new List<string>();
            int at = pos;
            int jumps = 0;
            bool jumped = false;
            while (true)
            {
                if (at >= data.Length)
                {
                    throw new InvalidDataException("Truncated name");
                }
                int len = data[at];
                // When the top two bits are set, this is a compression pointer: its low 14 bits
                // give an offset from the start of the message, e.g. C0 0C points to offset 12.
                if ((len & 0xC0) == 0xC0)
                {
                    // Each jump in a loop-free chain lands on a new byte, so more jumps than the
                    // message has bytes means a loop.
                    if (++jumps > data.Length)
                    {
                        throw new InvalidDataException("Name pointer loop");
                    }
                    int target = ReadShort(data, at) & 0x3FFF;
                    // Only the first pointer decides where the caller resumes: two bytes past that
                    // pointer.
                    if (!jumped)
                    {
                        pos = at + 2;
                        jumped = true;
                    }
                    at = target;
                    continue;
                }
                // A zero byte ends the name; labels are joined with dots and no trailing dot, so
                // the root name reads as "".
                if (len == 0)
                {
                    if (!jumped)
                    {
                        pos = at + 1;
                    }
                    return string.Join(".", labels);
                }
                if (at + 1 + len > data.Length)
                {
                    throw new InvalidDataException("Truncated label");
                }
                labels.Add(Encoding.UTF8.GetString(data, at + 1, len));
                at += 1 + len;
            }
        }
    }
}
