/*
 * Speaks SNMP v2c to one agent over UDP. Get and Walk both go through Request, which resolves the
 * host, builds the packet with EncodeMessage, sends it and waits for a reply carrying the same
 * request ID, with one more send if none arrives. TryDecodeResponse reads replies with ReadTlv,
 * which walks the BER tag-length-value layout, and DecodeVarBind turns each value into a number,
 * text or both. A non-zero error status is raised as SnmpErrorStatusException: Get then asks each
 * OID on its own, and Walk treats it as the end of the subtree. The request ID counter is static,
 * so every instance shares it, and it is advanced atomically.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SensorPulse.Services
{
    /// <summary>One variable binding of an SNMP response.</summary>
    internal sealed class SnmpVarBind
    {
        public string Oid { get; set; }

        /// <summary>The BER tag of the value, e.g. 0x02 INTEGER, 0x04 OCTET STRING, 0x41 Counter32.</summary>
        public byte Type { get; set; }

        /// <summary>Numeric types as they are; for text, its leading number ("47 C/116 F" gives 47).</summary>
        public double? Number { get; set; }

        /// <summary>
        /// Set for octet strings, IP addresses and OIDs, and for numeric types to the
        /// invariant-culture form of Number; for a tag the decoder does not handle it stays null.
        /// </summary>
        public string Text { get; set; }
    }

    /// <summary>
    /// The SNMP v2c requests the monitor needs (GET and GETNEXT walks) over UDP, with the BER
    /// encoding written out here. Each request waits up to the timeout and is sent once more
    /// before a TimeoutException.
    /// </summary>
    internal sealed class SnmpV2cClient
    {
        /// <summary>
        /// Public so callers can compare SnmpVarBind.Type against the counter tags.
        /// </summary>
        public const byte TypeCounter32 = 0x41;
        public const byte TypeCounter64 = 0x46;

        private const byte TagInteger = 0x02;
        private const byte TagOctetString = 0x04;
        private const byte TagNull = 0x05;
        private const byte TagOid = 0x06;
        private const byte TagSequence = 0x30;
        private const byte TagIpAddress = 0x40;
        /// <summary>
        /// Context-specific constructed tags that mark the PDU kind inside the message.
        /// </summary>
        private const byte PduGet = 0xA0;
        private const byte PduGetNext = 0xA1;
        private const byte PduResponse = 0xA2;
        /// <summary>
        /// One retry means at most two sends, each with its own full timeout window, so a dead
        /// agent costs about twice _timeoutMs.
        /// </summary>
        private const int Retries = 1;

        /// <summary>
        /// Takes an optional sign, digits and an optional fraction at the start of the text only:
        /// "1e3" gives 1, and ".5" gives no match.
        /// </summary>
        private static readonly Regex LeadingNumber = new Regex(@"^\s*[-+]?\d+(\.\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Random starting value below 2^30, shared by all instances and raised with
        /// Interlocked.Increment for each send.
        /// </summary>
        private static int _requestId = new Random().Next(1, 1 << 30);

        private readonly string _host;
        private readonly int _port;
        private readonly byte[] _community;
        /// <summary>
        /// Applies to each attempt separately, not to the whole request.
        /// </summary>
        private readonly int _timeoutMs;

        public SnmpV2cClient(string host, int port, string community, int timeoutMs)
        {
            _host = host;
            _port = port;
            _community = Encoding.UTF8.GetBytes(community ?? string.Empty);
            _timeoutMs = timeoutMs;
        }

        /// <summary>Values of the OIDs the agent knows; unknown ones are left out.</summary>
        public List<SnmpVarBind> Get(IReadOnlyList<string> oids)
        {
            try
            {
                // A single-OID request that fails is not caught here, so the
                // SnmpErrorStatusException reaches the caller.
                return Present(Request(PduGet, oids));
            }
            catch (SnmpErrorStatusException) when (oids.Count > 1)
            {
                // Some agents refuse a whole request for one OID they do not know; asked one by
                // one, the others still answer.
                var result = new List<SnmpVarBind>();
                // Only error statuses are swallowed per OID; a TimeoutException from any one
                // request still ends the whole call.
                foreach (var oid in oids)
                {
                    try
                    {
                        result.AddRange(Present(Request(PduGet, new[] { oid })));
                    }
                    catch (SnmpErrorStatusException)
                    {
                    }
                }

                // Results keep the order of oids, with the refused or valueless ones left out.
                return result;
            }
        }

        /// <summary>The rows below rootOid in order, by GETNEXT until the subtree ends.</summary>
        public List<SnmpVarBind> Walk(string rootOid, int maxRows = 512)
        {
            var rows = new List<SnmpVarBind>();
            // The trailing dot keeps siblings out: under "1.3.6.1.2.1" the prefix "1.3.6.1.2.1."
            // does not match "1.3.6.1.2.10".
            var prefix = NormalizeOid(rootOid) + ".";
            var current = NormalizeOid(rootOid);
            // A subtree larger than maxRows comes back cut to its first maxRows rows, with no sign
            // that it was cut.
            while (rows.Count < maxRows)
            {
                SnmpVarBind next;
                try
                {
                    // GETNEXT returns the first OID after current in the agent's order; only one
                    // OID is asked, so at most one binding is expected.
                    next = Request(PduGetNext, new[] { current }).FirstOrDefault();
                }
                catch (SnmpErrorStatusException)
                {
                    // An error status ends the walk and keeps the rows gathered so far.
                    break;
                }

                // Tags from 0x80 up mark the end of the MIB view or a missing object, so they end
                // the walk just like an OID outside the prefix.
                if (next == null || next.Type >= 0x80 || !next.Oid.StartsWith(prefix, StringComparison.Ordinal))
                    break;

                rows.Add(next);
                // The next GETNEXT continues from the OID just returned.
                current = next.Oid;
            }

            return rows;
        }

        public static string NormalizeOid(string oid)
        {
            // Trim('.') removes leading and trailing dots, so " .1.3.6. " becomes "1.3.6".
            return (oid ?? string.Empty).Trim().Trim('.');
        }

        /// <summary>An IPv4 address is preferred when a name resolves to both families.</summary>
        public static IPAddress ResolveAddress(string host)
        {
            // Brackets are stripped so a bracketed IPv6 literal such as "[::1]" still parses.
            var text = (host ?? string.Empty).Trim().TrimStart('[').TrimEnd(']');
            if (IPAddress.TryParse(text, out var literal))
                return literal;

            var addresses = Dns.GetHostAddresses(text);
            // Of several addresses, the first IPv4 one wins, then the first of any family; an
            // empty result is raised as HostNotFound.
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? addresses.FirstOrDefault()
                   ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>
        /// Used by Get only; Walk applies its own end test to the raw bindings.
        /// </summary>
        private static List<SnmpVarBind> Present(List<SnmpVarBind> binds)
        {
            // NULL and noSuchObject/noSuchInstance/endOfMibView (0x80-0x82) carry no value.
            return binds.Where(b => b.Type != TagNull && b.Type < 0x80).ToList();
        }

        private List<SnmpVarBind> Request(byte pduType, IReadOnlyList<string> oids)
        {
            // Resolving happens on each request, and the socket is opened for the same address
            // family as the result.
            var address = ResolveAddress(_host);
            using (var udp = new UdpClient(address.AddressFamily))
            {
                var target = new IPEndPoint(address, _port);
                for (var attempt = 0; attempt <= Retries; attempt++)
                {
                    // Each attempt gets a new ID, so a late answer to the first send does not
                    // match the second. The mask keeps the ID non-negative after the counter
                    // wraps.
                    var requestId = Interlocked.Increment(ref _requestId) & 0x7FFFFFFF;
                    var packet = EncodeMessage(pduType, requestId, oids);
                    udp.Send(packet, packet.Length, target);
                    // Stray datagrams do not end an attempt; the inner loop keeps receiving until
                    // this deadline.
                    var deadline = DateTime.UtcNow.AddMilliseconds(_timeoutMs);
                    while (true)
                    {
                        var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        // This exit comes first because a ReceiveTimeout of 0 would mean waiting
                        // without limit.
                        if (remaining <= 0)
                            break;

                        // The socket timeout is set to the time left, so all receives of one
                        // attempt together stay within _timeoutMs.
                        udp.Client.ReceiveTimeout = remaining;
                        byte[] data;
                        try
                        {
                            IPEndPoint from = null;
                            data = udp.Receive(ref from);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            // A receive timeout ends only this attempt; the outer loop then sends
                            // again with a new ID.
                            break;
                        }

                        // Answers to an earlier attempt or other traffic are skipped.
                        if (TryDecodeResponse(data, requestId, out var binds, out var errorStatus))
                        {
                            if (errorStatus != 0)
                                throw new SnmpErrorStatusException(errorStatus);
                            return binds;
                        }
                    }
                }
            }

            throw new TimeoutException("No SNMP response from " + _host + ":" + _port.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Builds SEQUENCE { version, community, PDU { request-id, error-status 0, error-index 0,
        /// list of (OID, NULL) pairs } }; requests carry NULL as every value.
        /// </summary>
        private byte[] EncodeMessage(byte pduType, int requestId, IReadOnlyList<string> oids)
        {
            var bindings = new MemoryStream();
            foreach (var oid in oids)
                WriteTlv(bindings, TagSequence, Concat(Tlv(TagOid, EncodeOid(oid)), new byte[] { TagNull, 0 }));

            var pdu = Concat(EncodeInteger(requestId), EncodeInteger(0), EncodeInteger(0), Tlv(TagSequence, bindings.ToArray()));
            // Version 1 is SNMP v2c.
            return Tlv(TagSequence, Concat(EncodeInteger(1), Tlv(TagOctetString, _community), Tlv(pduType, pdu)));
        }

        /// <summary>
        /// Returns false for anything that is not a well-formed response to requestId, which makes
        /// Request keep listening. True can still come with a non-zero errorStatus.
        /// </summary>
        private static bool TryDecodeResponse(byte[] data, int requestId, out List<SnmpVarBind> binds, out int errorStatus)
        {
            binds = null;
            errorStatus = 0;
            try
            {
                var pos = 0;
                var message = ReadTlv(data, ref pos);
                // ReadTlv moves pos past the whole value, so pos is set back to the content start
                // to step inside the outer SEQUENCE.
                pos = message.Start;
                ReadTlv(data, ref pos); // version
                ReadTlv(data, ref pos); // community
                var pdu = ReadTlv(data, ref pos);
                // Version and community are read only to skip them; their values are not checked.
                if (message.Tag != TagSequence || pdu.Tag != PduResponse)
                    return false;

                pos = pdu.Start;
                if (DecodeSigned(data, ReadTlv(data, ref pos)) != requestId)
                    return false;

                errorStatus = (int)DecodeSigned(data, ReadTlv(data, ref pos));
                ReadTlv(data, ref pos); // error index
                var list = ReadTlv(data, ref pos);
                binds = new List<SnmpVarBind>();
                pos = list.Start;
                // Each binding is a SEQUENCE of name and value, read through a separate cursor so
                // pos moves one whole binding at a time.
                while (pos < list.End)
                {
                    var binding = ReadTlv(data, ref pos);
                    var inner = binding.Start;
                    var name = ReadTlv(data, ref inner);
                    var value = ReadTlv(data, ref inner);
                    binds.Add(DecodeVarBind(data, name, value));
                }

                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tags other than those in the switch keep Number and Text null.
        /// </summary>
        private static SnmpVarBind DecodeVarBind(byte[] data, BerValue name, BerValue value)
        {
            var bind = new SnmpVarBind { Oid = DecodeOid(data, name), Type = value.Tag };
            switch (value.Tag)
            {
                case TagInteger:
                    // Signed BER integer, so content FF 38 gives -200.
                    bind.Number = DecodeSigned(data, value);
                    break;
                case TypeCounter32:
                case 0x42: // Gauge32
                case 0x43: // TimeTicks
                case TypeCounter64:
                    // Unsigned big-endian: content 00 FF FF FF FF gives 4294967295, the leading
                    // zero byte BER adds to keep the value positive shifting in as zero.
                    ulong unsigned = 0;
                    for (var i = value.Start; i < value.End; i++)
                        unsigned = (unsigned << 8) | data[i];
                    bind.Number = unsigned;
                    break;
                case TagOctetString:
                    // Trailing NUL characters some agents add are cut before the number is looked
                    // for.
                    bind.Text = Encoding.UTF8.GetString(data, value.Start, value.Length).TrimEnd('\0');
                    var match = LeadingNumber.Match(bind.Text);
                    if (match.Success)
                        bind.Number = double.Parse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
                    return bind;
                case TagIpAddress:
                    // Each content byte is written in decimal, with dots between the bytes.
                    bind.Text = string.Join(".", Enumerable.Range(value.Start, value.Length).Select(i => data[i].ToString(CultureInfo.InvariantCulture)));
                    return bind;
                case TagOid:
                    bind.Text = DecodeOid(data, value);
                    return bind;
            }

            // Reached only by the numeric tags; Text is the number in invariant form.
            bind.Text = bind.Number?.ToString(CultureInfo.InvariantCulture);
            return bind;
        }

        /// <summary>
        /// Points into the received buffer by offset and length; the bytes are not copied.
        /// </summary>
        private struct BerValue
        {
            public byte Tag;
            public int Start;
            public int Length;

            public int End => Start + Length;
        }

        /// <summary>
        /// Short form: a length byte below 0x80 is the length. Long form: 0x81 to 0x83 give 1 to 3
        /// following bytes, so 82 01 2C means 300. Indefinite length (0x80) and longer length
        /// fields are rejected.
        /// </summary>
        private static BerValue ReadTlv(byte[] data, ref int pos)
        {
            var tlv = new BerValue { Tag = data[pos++] };
            int length = data[pos++];
            if (length >= 0x80)
            {
                var count = length & 0x7F;
                if (count == 0 || count > 3)
                    throw new InvalidDataException("Unsupported BER length");
                length = 0;
                for (var i = 0; i < count; i++)
                    length = (length << 8) | data[pos++];
            }

            tlv.Start = pos;
            tlv.Length = length;
            // Tag or length bytes beyond the buffer throw IndexOutOfRangeException instead, which
            // TryDecodeResponse also catches.
            if (tlv.End > data.Length)
                throw new InvalidDataException("Truncated BER value");
            pos = tlv.End;
            return tlv;
        }

        private static long DecodeSigned(byte[] data, BerValue tlv)
        {
            if (tlv.Length == 0 || tlv.Length > 8)
                throw new InvalidDataException("Bad BER integer");
            // The sbyte cast sign-extends the first byte; the following bytes are shifted in below
            // it.
            long value = (sbyte)data[tlv.Start];
            for (var i = tlv.Start + 1; i < tlv.End; i++)
                value = (value << 8) | data[i];
            return value;
        }

        private static string DecodeOid(byte[] data, BerValue tlv)
        {
            if (tlv.Length == 0)
                return string.Empty;

            var arcs = new List<ulong>();
            ulong arc = 0;
            for (var i = tlv.Start; i < tlv.End; i++)
            {
                arc = (arc << 7) | (ulong)(data[i] & 0x7F);
                if ((data[i] & 0x80) != 0)
                    continue;

                if (arcs.Count == 0)
                {
                    // The first byte holds the first two arcs as 40 × a + b.
                    var first = Math.Min(arc / 40, 2);
                    arcs.Add(first);
                    arcs.Add(arc - first * 40);
                }
                else
                {
                    arcs.Add(arc);
                }

                // A final byte that still has the continuation bit set is never added as an arc.
                arc = 0;
            }

            return string.Join(".", arcs.Select(a => a.ToString(CultureInfo.InvariantCulture)));
        }

        private static byte[] EncodeOid(string oid)
        {
            // A non-numeric or empty arc throws FormatException from ulong.Parse, and so does an
            // OID with fewer than two arcs.
            var arcs = NormalizeOid(oid).Split('.').Select(a => ulong.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            if (arcs.Length < 2)
                throw new FormatException("Invalid OID: " + oid);

            var bytes = new List<byte>();
            for (var i = 1; i < arcs.Length; i++)
            {
                // The first two arcs share one value: "1.3" becomes 43.
                var arc = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
                var chunk = new Stack<byte>();
                // The low 7 bits are pushed first and higher groups after them with the
                // continuation bit, so the stack yields the most significant group first: 300
                // becomes 82 2C.
                chunk.Push((byte)(arc & 0x7F));
                while ((arc >>= 7) > 0)
                    chunk.Push((byte)((arc & 0x7F) | 0x80));
                bytes.AddRange(chunk);
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Writes the shortest two's-complement form; the loop stops once what is left is just sign
        /// extension matching the top bit of the first byte. 128 gives 00 80, -129 gives FF 7F, and
        /// 0 gives 00.
        /// </summary>
        private static byte[] EncodeInteger(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            }
            while (!(value == 0 && (bytes[0] & 0x80) == 0) && !(value == -1 && (bytes[0] & 0x80) != 0));

            return Tlv(TagInteger, bytes.ToArray());
        }

        private static byte[] Tlv(byte tag, byte[] content)
        {
            var stream = new MemoryStream();
            WriteTlv(stream, tag, content);
            return stream.ToArray();
        }

        /// <summary>
        /// Lengths below 128 take one byte; longer ones use long form with the big-endian length
        /// and its leading zero bytes removed, so 300 becomes 82 01 2C.
        /// </summary>
        private static void WriteTlv(Stream stream, byte tag, byte[] content)
        {
            stream.WriteByte(tag);
            if (content.Length < 0x80)
            {
                stream.WriteByte((byte)content.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                stream.WriteByte((byte)(0x80 | length.Length));
                stream.Write(length, 0, length.Length);
            }

            stream.Write(content, 0, content.Length);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>A response whose error-status field is not noError (0).</summary>
        private sealed class SnmpErrorStatusException : Exception
        {
            /// <summary>
            /// The numeric status goes into the message text.
            /// </summary>
            public SnmpErrorStatusException(int status)
                : base("SNMP error status " + status.ToString(CultureInfo.InvariantCulture))
            {
            }
        }
    }
}
