/*
 * A constructor-started background thread blocks on the socket, passes each datagram to Answer and
 * sends any reply back to its sender. Dispose closes the socket, which makes the pending Receive
 * throw and ends the thread. Values live in a dictionary sorted by numeric OID order, so GETNEXT
 * takes the first key after the requested OID. Read, Tlv, DecodeOid and EncodeOid do the BER
 * decoding and encoding. Tests fill the table through Set, SetInteger and SetText before polling,
 * and the thread calls each value function when a request asks for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SensorPulse.Tests.Snmp
{
    /// <summary>
    /// Test stand-in: a tiny SNMP v2c agent on 127.0.0.1 (a free UDP port) answering GET and
    /// GETNEXT from a table of OID values. Values are (BER tag, content bytes); a Func lets a
    /// value change per request, e.g. a counter.
    /// </summary>
    internal sealed class FakeSnmpAgent : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port; Port reads it back for the client settings.
        /// </summary>
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        /// <summary>
        /// Keys compare arc by arc as numbers, so "…2.2.1.10.2" sorts after "…2.2.1.2.2"; an
        /// ordinal string compare would put "10" before "2".
        /// </summary>
        private readonly SortedDictionary<string, Func<(byte Tag, byte[] Content)>> _values =
            new SortedDictionary<string, Func<(byte, byte[])>>(Comparer<string>.Create(CompareOids));
        private readonly Thread _thread;

        public FakeSnmpAgent()
        {
            // If no request arrives for 30 seconds, Receive throws and Serve returns, ending the
            // thread.
            _udp.Client.ReceiveTimeout = 30000;
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint).Port;

        public string Community { get; set; } = "public";

        /// <summary>
        /// The function runs on every request, so a value can change between polls.
        /// </summary>
        public void Set(string oid, byte tag, Func<byte[]> content) => _values[oid] = () => (tag, content());

        public void SetInteger(string oid, long value, byte tag = 0x02) => Set(oid, tag, () => Unsigned(value));

        public void SetText(string oid, string text) => Set(oid, 0x04, () => Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Gives big-endian bytes with leading zeros dropped, on a little-endian machine: 4096
        /// becomes 10 00, 0 becomes 00, and 200 (C8) gets a leading 00 so BER does not read it as
        /// negative.
        /// </summary>
        public static byte[] Unsigned(long value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().SkipWhile(b => b == 0).ToList();
            if (bytes.Count == 0 || (bytes[0] & 0x80) != 0)
                bytes.Insert(0, 0);
            return bytes.ToArray();
        }

        public void Dispose() => _udp.Close();

        private void Serve()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data;
                try
                {
                    // Receive fills from with the sender's endpoint, which the reply is sent back
                    // to.
                    data = _udp.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }

                var reply = Answer(data);
                // A null reply (wrong community) sends nothing, so the client sees no response at
                // all.
                if (reply != null)
                    _udp.Send(reply, reply.Length, from);
            }
        }

        private byte[] Answer(byte[] data)
        {
            var pos = 0;
            var message = Read(data, ref pos);
            // Steps into the message SEQUENCE; the next Read skips the version INTEGER.
            pos = message.Start;
            Read(data, ref pos);
            var communityTlv = Read(data, ref pos);
            var community = Encoding.UTF8.GetString(data, communityTlv.Start, communityTlv.Length);
            if (community != Community)
                return null;

            // The PDU tag is 0xA1 for GETNEXT; every other tag is answered as a GET.
            var pdu = Read(data, ref pos);
            pos = pdu.Start;
            var requestId = Read(data, ref pos);
            // Skips error-status and error-index to reach the varbind list.
            Read(data, ref pos);
            Read(data, ref pos);
            var list = Read(data, ref pos);
            var binds = new List<byte>();
            pos = list.Start;
            while (pos < list.End)
            {
                var bind = Read(data, ref pos);
                // Each varbind is a SEQUENCE of OID and value; only the OID is read, and the
                // request's value is ignored.
                var inner = bind.Start;
                var oidTlv = Read(data, ref inner);
                var oid = DecodeOid(data, oidTlv.Start, oidTlv.Length);
                string answerOid = oid;
                (byte Tag, byte[] Content) value;
                if (pdu.Tag == 0xA1)
                {
                    // The first key in numeric order that is greater than the request; with prefix
                    // ordering, a table prefix such as "1.3.6.1.2.1.2.2.1.2" yields that table's
                    // first row.
                    answerOid = _values.Keys.FirstOrDefault(k => CompareOids(k, oid) > 0);
                    // 0x82 is the SNMPv2 endOfMibView marker, sent when nothing follows the
                    // requested OID.
                    value = answerOid == null ? ((byte)0x82, new byte[0]) : _values[answerOid]();
                    answerOid = answerOid ?? oid;
                }
                else
                {
                    // 0x80 is the SNMPv2 noSuchObject marker for an OID missing from the table.
                    value = _values.TryGetValue(oid, out var get) ? get() : ((byte)0x80, new byte[0]);
                }

                binds.AddRange(Tlv(0x30, Tlv(0x06, EncodeOid(answerOid)).Concat(Tlv(value.Tag, value.Content)).ToArray()));
            }

            // The request-id bytes are copied back so the client can match the reply; error-status
            // and error-index are both 0.
            var pduBody = Tlv(0x02, data.Skip(requestId.Start).Take(requestId.Length).ToArray())
                .Concat(Tlv(0x02, new byte[] { 0 })).Concat(Tlv(0x02, new byte[] { 0 }))
                .Concat(Tlv(0x30, binds.ToArray())).ToArray();
            // Version 1 is v2c, the community is echoed back, and 0xA2 is the GetResponse PDU.
            return Tlv(0x30, Tlv(0x02, new byte[] { 1 }).Concat(Tlv(0x04, Encoding.UTF8.GetBytes(community))).Concat(Tlv(0xA2, pduBody)).ToArray());
        }

        private static (byte Tag, int Start, int Length, int End) Read(byte[] data, ref int pos)
        {
            var tag = data[pos++];
            int length = data[pos++];
            // A length above 0x80 is the long form: the low 7 bits give the number of length
            // bytes, so 82 01 2C means 300.
            if (length > 0x80)
            {
                var count = length & 0x7F;
                length = 0;
                for (var i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }

            var start = pos;
            // pos ends up past the content so the next Read gets the next sibling; to descend, a
            // caller sets pos to Start.
            pos += length;
            return (tag, start, length, start + length);
        }

        private static byte[] Tlv(byte tag, byte[] content)
        {
            var head = new List<byte> { tag };
            // Lengths under 128 take one byte; longer content uses 0x82 plus two big-endian bytes,
            // which covers up to 65535.
            if (content.Length < 0x80)
                head.Add((byte)content.Length);
            else
                head.AddRange(new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length });
            return head.Concat(content).ToArray();
        }

        private static string DecodeOid(byte[] data, int start, int length)
        {
            // The first byte packs the first two arcs as 40*X+Y, so 0x2B (43) gives 1.3.
            var arcs = new List<long> { data[start] / 40, data[start] % 40 };
            long arc = 0;
            for (var i = start + 1; i < start + length; i++)
            {
                // Later arcs are base-128 with the high bit marking continuation: 8F 65 gives
                // 15*128+101 = 2021.
                arc = (arc << 7) | (long)(data[i] & 0x7F);
                if ((data[i] & 0x80) == 0)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }

            return string.Join(".", arcs);
        }

        private static byte[] EncodeOid(string oid)
        {
            var arcs = oid.Split('.').Select(long.Parse).ToArray();
            var bytes = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                var chunk = new List<byte> { (byte)(arc & 0x7F) };
                // Higher 7-bit groups are inserted in front with the continuation bit set: 196608
                // becomes 8C 80 00.
                for (var rest = arc >> 7; rest > 0; rest >>= 7)
                    chunk.Insert(0, (byte)((rest & 0x7F) | 0x80));
                bytes.AddRange(chunk);
            }

            return bytes.ToArray();
        }

        private static int CompareOids(string a, string b)
        {
            var x = a.Split('.').Select(long.Parse).ToArray();
            var y = b.Split('.').Select(long.Parse).ToArray();
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                if (x[i] != y[i])
                    return x[i].CompareTo(y[i]);
            }

            return x.Length.CompareTo(y.Length);
        }
    }
}
