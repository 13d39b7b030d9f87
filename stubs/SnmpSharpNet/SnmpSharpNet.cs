// Stand-in for the SnmpSharpNet library, which no registry here serves: the members that the
// providers call, doing real SNMP over UDP. v1 and v2c send a community; v3 (UdpTarget, Usm.cs)
// follows RFC 3414 and RFC 3826.
// In this replacement AuthenticationDigests.Default is MD5 and PrivacyProtocols.Default is DES,
// RFC 3414's own protocols; the security level follows from which secrets are set. Des is DES-CBC,
// Aes and CFB_AES128 both AES-128-CFB: with 128-bit keys there is no key to expand, so an Aes
// provider's CFB fallback sends the same cipher again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SnmpSharpNet;

public enum SnmpVersion { Ver1 = 0, Ver2 = 1, Ver3 = 3 }

public enum PduType { Get = 0xA0, GetNext = 0xA1, Response = 0xA2, GetBulk = 0xA5, Report = 0xA8 }

public enum AuthenticationDigests { Default, MD5, SHA1 }

public enum PrivacyProtocols { Default, Des, Aes, CFB_AES128 }

public class SnmpException(string message) : Exception(message);

public static class SnmpError
{
  private static readonly string[] Names =
  [
    "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType", "wrongLength",
    "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue", "resourceUnavailable", "commitFailed",
    "undoFailed", "authorizationError", "notWritable", "inconsistentName"
  ];

  public static string ErrorMessage(int status) => status >= 0 && status < Names.Length ? Names[status] : $"error {status}";
}

/// <summary>
/// A value as BER carries it: its tag and content octets.
/// </summary>
public class AsnType
{
  public byte Type { get; set; } = 5;
  public byte[] Data { get; set; } = [];

  internal static AsnType Create(Tlv tlv)
  {
    AsnType value = tlv.Tag switch
    {
      6 => new Oid(tlv.Data),
      0x80 => new NoSuchObject(),
      0x81 => new NoSuchInstance(),
      _ => new AsnType()
    };
    value.Type = tlv.Tag;
    value.Data = tlv.Data;
    return value;
  }

  internal byte[] Encode() => Ber.Tlv(Type, Data);

  public override string ToString() => Type switch
  {
    2 => Ber.ToLong(Data, true).ToString(),
    4 => Data.All(b => b >= 32 && b < 127 || b == 9 || b == 10 || b == 13) ? Encoding.ASCII.GetString(Data) : BitConverter.ToString(Data),
    5 => "Null",
    0x40 => new IPAddress(Data).ToString(),
    0x41 or 0x42 or 0x43 or 0x46 => Ber.ToLong(Data, false).ToString(),
    0x80 => "noSuchObject",
    0x81 => "noSuchInstance",
    0x82 => "endOfMibView",
    _ => BitConverter.ToString(Data)
  };
}

public class NoSuchObject : AsnType;

public class NoSuchInstance : AsnType;

public class OctetString : AsnType
{
  public OctetString()
  {
    Type = 4;
  }

  public void Set(string value) => Data = Encoding.UTF8.GetBytes(value ?? string.Empty);
}

/// <summary>
/// An object identifier. Oids with the same numbers are equal, so an Oid can key a dictionary.
/// </summary>
public class Oid : AsnType
{
  private readonly string text;

  public Oid(string text)
  {
    this.text = text.Trim('.');
    var parts = this.text.Split('.').Select(uint.Parse).ToArray();
    Type = 6;
    Data = new[] { parts[0] * 40 + parts[1] }.Concat(parts.Skip(2)).SelectMany(part =>
    {
      var bytes = new List<byte> { (byte) (part & 0x7F) };
      for (part >>= 7; part > 0; part >>= 7)
        bytes.Insert(0, (byte) (part & 0x7F | 0x80));
      return bytes;
    }).ToArray();
  }

  internal Oid(byte[] data)
  {
    var parts = new List<ulong>();
    ulong part = 0;
    foreach (var b in data)
    {
      part = part << 7 | (byte) (b & 0x7F);
      if (b < 0x80)
      {
        parts.Add(part);
        part = 0;
      }
    }
    text = parts.Count == 0 ? string.Empty : $"{parts[0] / 40}.{parts[0] % 40}" + string.Concat(parts.Skip(1).Select(p => "." + p));
    Type = 6;
    Data = data;
  }

  public override string ToString() => text;

  public override bool Equals(object obj) => obj is Oid oid && oid.text == text;

  public override int GetHashCode() => text.GetHashCode();
}

public class Vb(Oid oid, AsnType value = null)
{
  public Oid Oid { get; } = oid;
  public AsnType Value { get; } = value ?? new AsnType();

  public override string ToString() => $"{Oid}: {Value}";
}

public class VbCollection : List<Vb>
{
  public bool ContainsOid(Oid oid) => Exists(vb => vb.Oid.Equals(oid));
}

/// <summary>
/// A request or answer. A GetBulk carries non-repeaters in ErrorStatus and max-repetitions in
/// ErrorIndex, where the other types carry their error.
/// </summary>
public class Pdu(PduType type) : IEnumerable<Vb>
{
  private static int lastRequestId = Environment.TickCount & 0xFFFFF;

  public PduType Type { get; set; } = type;
  public VbCollection VbList { get; private set; } = [];
  public int ErrorStatus { get; set; }
  public int ErrorIndex { get; set; }
  internal int RequestId { get; private set; }

  public Pdu Clone()
  {
    var clone = (Pdu) MemberwiseClone();
    clone.VbList = [.. VbList];
    return clone;
  }

  internal byte[] Encode()
  {
    RequestId = System.Threading.Interlocked.Increment(ref lastRequestId);
    return Ber.Tlv((int) Type, Ber.Int(RequestId), Ber.Int(ErrorStatus), Ber.Int(ErrorIndex),
      Ber.Tlv(0x30, VbList.Select(vb => Ber.Tlv(0x30, vb.Oid.Encode(), vb.Value.Encode())).ToArray()));
  }

  internal static Pdu Decode(Tlv tlv)
  {
    var items = tlv.Items;
    var pdu = new Pdu((PduType) tlv.Tag) { ErrorStatus = (int) items[1].Long, ErrorIndex = (int) items[2].Long };
    pdu.VbList.AddRange(items[3].Items.Select(vb => new Vb(new Oid(vb.Items[0].Data), AsnType.Create(vb.Items[1]))));
    return pdu;
  }

  public IEnumerator<Vb> GetEnumerator() => VbList.GetEnumerator();

  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Sends v1 and v2c requests with a community and waits Timeout milliseconds for each answer.
/// </summary>
public class SimpleSnmp(string ip, int port, string community)
{
  private readonly IPEndPoint peer = new(IPAddress.Parse(ip), port);

  public int Timeout { get; set; } = 2000;

  /// <summary>
  /// True when the agent answers a v1 Get of sysUpTime.0 with this community.
  /// </summary>
  public bool Valid => Get(SnmpVersion.Ver1, new Pdu(PduType.Get) { VbList = { new Vb(new Oid("1.3.6.1.2.1.1.3.0")) } }) != null;

  /// <summary>
  /// The answer's values by OID, NoSuchObject and NoSuchInstance as null; null when the agent did
  /// not answer or answered an error status.
  /// </summary>
  public Dictionary<Oid, AsnType> Get(SnmpVersion version, Pdu pdu)
  {
    using var udp = new UdpClient(peer.AddressFamily);
    var answer = Ber.Exchange(udp, peer, Ber.Tlv(0x30, Ber.Int((int) version), Ber.Tlv(4, Encoding.UTF8.GetBytes(community)), pdu.Clone().Encode()), Timeout, 0);
    var response = answer == null ? null : Pdu.Decode(Tlv.Read(answer, 0).Items[2]);
    if (response == null || response.ErrorStatus != 0)
      return null;
    var values = new Dictionary<Oid, AsnType>();
    foreach (var vb in response)
      values[vb.Oid] = vb.Value is NoSuchObject or NoSuchInstance ? null : vb.Value;
    return values;
  }

  /// <summary>
  /// The next 10 values after each OID.
  /// </summary>
  public Dictionary<Oid, AsnType> GetBulk(string[] oids, SnmpVersion version)
  {
    var pdu = new Pdu(PduType.GetBulk) { ErrorIndex = 10 };
    pdu.VbList.AddRange(oids.Select(oid => new Vb(new Oid(oid))));
    return Get(version, pdu);
  }
}

/// <summary>
/// One BER element of a received message, read in place.
/// </summary>
internal class Tlv
{
  public byte[] Buffer;
  public byte Tag;
  public int Start;
  public int Length;

  public byte[] Data => Buffer.Skip(Start).Take(Length).ToArray();

  public long Long => Ber.ToLong(Data, true);

  /// <summary>
  /// The elements that the content holds, for a sequence, a PDU or an OCTET STRING that wraps BER.
  /// </summary>
  public List<Tlv> Items
  {
    get
    {
      var items = new List<Tlv>();
      for (var offset = Start; offset < Start + Length; offset = items.Last().Start + items.Last().Length)
        items.Add(Read(Buffer, offset));
      return items;
    }
  }

  public static Tlv Read(byte[] buffer, int offset)
  {
    var tlv = new Tlv { Buffer = buffer, Tag = buffer[offset++] };
    int length = buffer[offset++];
    if (length > 0x80)
    {
      var count = length & 0x7F;
      for (length = 0; count > 0; count--)
        length = length << 8 | buffer[offset++];
    }
    tlv.Start = offset;
    tlv.Length = length;
    return tlv;
  }
}

internal static class Ber
{
  public static byte[] Tlv(int tag, params byte[][] parts)
  {
    var length = parts.Sum(part => part.Length);
    var head = length < 0x80 ? [(byte) length] : length < 0x100 ? [0x81, (byte) length] : new byte[] { 0x82, (byte) (length >> 8), (byte) length };
    return new[] { (byte) tag }.Concat(head).Concat(parts.SelectMany(part => part)).ToArray();
  }

  public static byte[] Int(long value)
  {
    var bytes = new List<byte>();
    do
    {
      bytes.Insert(0, (byte) value);
      value >>= 8;
    }
    while (!(value == 0 && bytes[0] < 0x80 || value == -1 && bytes[0] >= 0x80));
    return Tlv(2, bytes.ToArray());
  }

  public static long ToLong(byte[] data, bool signed) =>
    data.Aggregate(signed && data.Length > 0 && data[0] >= 0x80 ? -1L : 0L, (value, b) => value << 8 | b);

  /// <summary>
  /// Sends request and waits timeout milliseconds for an answer, retries more times; null when none came.
  /// </summary>
  public static byte[] Exchange(UdpClient udp, IPEndPoint peer, byte[] request, int timeout, int retries)
  {
    udp.Client.ReceiveTimeout = timeout;
    for (var attempt = 0; attempt <= retries; attempt++)
      try
      {
        udp.Send(request, request.Length, peer);
        var from = peer;
        return udp.Receive(ref from);
      }
      catch (SocketException)
      {
      }
    return null;
  }
}
