// Stand-in for the SnmpSharpNet package, which is not served here: only the members SnmpProvider calls,
// doing a real SNMP v1 GET over UDP (BER encoding of the request, decoding of the response).
// A request that gets no answer within the timeout returns null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SnmpSharpNet
{
    public enum SnmpVersion
    {
        Ver1 = 0
    }

    public enum PduErrorStatus
    {
        noError = 0,
        tooBig = 1,
        noSuchName = 2,
        badValue = 3,
        readOnly = 4,
        genErr = 5
    }

    public static class SnmpConstants
    {
        public const byte Integer = 0x02;
        public const byte OctetStringType = 0x04;
        public const byte Null = 0x05;
        public const byte ObjectId = 0x06;
        public const byte Sequence = 0x30;
        public const byte IpAddress = 0x40;
        public const byte Counter32 = 0x41;
        public const byte Gauge32 = 0x42;
        public const byte TimeTicks = 0x43;
        public const byte Counter64 = 0x46;
        public const byte GetRequest = 0xA0;
        public const byte GetResponse = 0xA2;
    }

    public class OctetString
    {
        public OctetString(string value)
        {
            Value = Encoding.UTF8.GetBytes(value);
        }

        public byte[] Value { get; }
    }

    public class Oid
    {
        public Oid(string oid)
        {
            Parts = oid.Trim('.').Split('.').Select(uint.Parse).ToArray();
        }

        public Oid(uint[] parts)
        {
            Parts = parts;
        }

        public uint[] Parts { get; }

        public override string ToString() => string.Join(".", Parts);
    }

    /// <summary>A decoded value of a variable binding.</summary>
    public class AsnType
    {
        public AsnType(byte type, string text)
        {
            Type = type;
            Text = text;
        }

        public byte Type { get; }

        private string Text { get; }

        public override string ToString() => Text;
    }

    public class Vb
    {
        public Vb(Oid oid, AsnType value)
        {
            Oid = oid;
            Value = value;
        }

        public Oid Oid { get; }

        public AsnType Value { get; }

        public byte Type => Value.Type;
    }

    public class VbCollection : IEnumerable<Vb>
    {
        private readonly List<Vb> _items = new();

        public void Add(string oid) => _items.Add(new Vb(new Oid(oid), new AsnType(SnmpConstants.Null, "Null")));

        public void Add(Vb vb) => _items.Add(vb);

        public IEnumerator<Vb> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Pdu
    {
        private static int _nextRequestId = new Random().Next(1, 100000);

        public byte Type { get; set; } = SnmpConstants.GetRequest;

        public int RequestId { get; set; }

        public int ErrorStatus { get; set; }

        public int ErrorIndex { get; set; }

        public VbCollection VbList { get; set; } = new();

        public static Pdu GetPdu(VbCollection vbs)
        {
            return new Pdu { VbList = vbs, RequestId = System.Threading.Interlocked.Increment(ref _nextRequestId) };
        }
    }

    public class AgentParameters
    {
        public AgentParameters(SnmpVersion version, OctetString community)
        {
            Version = version;
            Community = community;
        }

        public SnmpVersion Version { get; }

        public OctetString Community { get; }
    }

    public class SnmpPacket
    {
        public Pdu Pdu { get; set; }
    }

    public class UdpTarget : IDisposable
    {
        private readonly IPAddress _address;
        private readonly UdpClient _client;

        public UdpTarget(IPAddress address)
        {
            _address = address;
            _client = new UdpClient(address.AddressFamily);
        }

        public int Port { get; set; } = 161;

        public int Timeout { get; set; } = 2000;

        /// <summary>
        /// Unlike SnmpSharpNet, whose UdpTarget retries and then throws SnmpException when no reply
        /// comes, this stub sends once and returns null. Replies whose request id differs are
        /// skipped.
        /// </summary>
        public SnmpPacket Request(Pdu pdu, AgentParameters parameters)
        {
            var request = Ber.EncodeMessage(parameters, pdu);
            _client.Client.ReceiveTimeout = Timeout;
            _client.Send(request, request.Length, new IPEndPoint(_address, Port));
            var remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    var response = Ber.DecodeMessage(_client.Receive(ref remote));
                    if (response.Pdu.RequestId == pdu.RequestId)
                        return response;
                }
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.TimedOut or SocketError.ConnectionReset)
            {
                return null;
            }
        }

        public void Dispose() => _client.Dispose();
    }

    /// <summary>The BER encoding of SNMP v1 messages (RFC 1157).</summary>
    internal static class Ber
    {
        public static byte[] EncodeMessage(AgentParameters parameters, Pdu pdu)
        {
            var bindings = pdu.VbList.Select(vb => Tlv(SnmpConstants.Sequence, Tlv(SnmpConstants.ObjectId, EncodeOid(vb.Oid)), Tlv(SnmpConstants.Null))).ToArray();
            var body = Tlv(pdu.Type, EncodeInteger(pdu.RequestId), EncodeInteger(pdu.ErrorStatus), EncodeInteger(pdu.ErrorIndex),
                Tlv(SnmpConstants.Sequence, bindings));
            return Tlv(SnmpConstants.Sequence, EncodeInteger((int)parameters.Version), Tlv(SnmpConstants.OctetStringType, parameters.Community.Value), body);
        }

        public static SnmpPacket DecodeMessage(byte[] data)
        {
            var message = new Reader(Read(new Reader(data), SnmpConstants.Sequence));
            message.Next(); // version
            message.Next(); // community
            var packet = new SnmpPacket();
            var pdu = new Reader(Read(message, SnmpConstants.GetResponse));
            packet.Pdu = new Pdu
            {
                Type = SnmpConstants.GetResponse,
                RequestId = (int)ReadInteger(pdu),
                ErrorStatus = (int)ReadInteger(pdu),
                ErrorIndex = (int)ReadInteger(pdu)
            };
            var bindings = new Reader(Read(pdu, SnmpConstants.Sequence));
            while (!bindings.End)
            {
                var binding = new Reader(Read(bindings, SnmpConstants.Sequence));
                var oid = DecodeOid(Read(binding, SnmpConstants.ObjectId));
                var (type, value) = binding.Next();
                packet.Pdu.VbList.Add(new Vb(oid, new AsnType(type, DecodeValue(type, value))));
            }

            return packet;
        }

        private static string DecodeValue(byte type, byte[] value) => type switch
        {
            SnmpConstants.Integer => new BigInteger(value, isUnsigned: false, isBigEndian: true).ToString(),
            SnmpConstants.Counter32 or SnmpConstants.Gauge32 or SnmpConstants.TimeTicks or SnmpConstants.Counter64
                => new BigInteger(value, isUnsigned: true, isBigEndian: true).ToString(),
            SnmpConstants.OctetStringType => Encoding.UTF8.GetString(value),
            SnmpConstants.ObjectId => DecodeOid(value).ToString(),
            SnmpConstants.IpAddress => new IPAddress(value).ToString(),
            _ => "Null"
        };

        private static byte[] Tlv(byte tag, params byte[][] contents)
        {
            var content = contents.SelectMany(c => c).ToArray();
            var stream = new MemoryStream();
            stream.WriteByte(tag);
            if (content.Length < 0x80)
            {
                stream.WriteByte((byte)content.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                stream.WriteByte((byte)(0x80 | length.Length));
                stream.Write(length);
            }

            stream.Write(content);
            return stream.ToArray();
        }

        private static byte[] EncodeInteger(int value)
        {
            return Tlv(SnmpConstants.Integer, new BigInteger(value).ToByteArray(isUnsigned: false, isBigEndian: true));
        }

        private static byte[] EncodeOid(Oid oid)
        {
            var bytes = new List<byte> { (byte)(oid.Parts[0] * 40 + oid.Parts[1]) };
            foreach (var part in oid.Parts.Skip(2))
            {
                var chunk = new List<byte> { (byte)(part & 0x7F) };
                for (var rest = part >> 7; rest > 0; rest >>= 7)
                    chunk.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                bytes.AddRange(chunk);
            }

            return bytes.ToArray();
        }

        private static Oid DecodeOid(byte[] data)
        {
            var parts = new List<uint> { (uint)data[0] / 40, (uint)data[0] % 40 };
            uint current = 0;
            foreach (var b in data.Skip(1))
            {
                current = (current << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    parts.Add(current);
                    current = 0;
                }
            }

            return new Oid(parts.ToArray());
        }

        private static long ReadInteger(Reader reader)
        {
            return (long)new BigInteger(Read(reader, SnmpConstants.Integer), isUnsigned: false, isBigEndian: true);
        }

        private static byte[] Read(Reader reader, byte expectedTag)
        {
            var (tag, value) = reader.Next();
            if (tag != expectedTag)
                throw new InvalidDataException($"Expected BER tag 0x{expectedTag:X2} but found 0x{tag:X2}");
            return value;
        }

        private sealed class Reader
        {
            private readonly byte[] _data;
            private int _position;

            public Reader(byte[] data)
            {
                _data = data;
            }

            public bool End => _position >= _data.Length;

            public (byte Tag, byte[] Value) Next()
            {
                var tag = _data[_position++];
                int length = _data[_position++];
                if ((length & 0x80) != 0)
                {
                    var count = length & 0x7F;
                    length = 0;
                    for (var i = 0; i < count; i++)
                        length = (length << 8) | _data[_position++];
                }

                var value = _data.AsSpan(_position, length).ToArray();
                _position += length;
                return (tag, value);
            }
        }
    }
}
