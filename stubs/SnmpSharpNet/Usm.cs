// Part of the SnmpSharpNet stand-in (see SnmpSharpNet.cs): SNMPv3 with the user-based security
// model of RFC 3414 (discovery, keys, HMAC-MD5-96 and HMAC-SHA-96, DES-CBC) and RFC 3826 (AES-128-CFB).
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace SnmpSharpNet;

public class SnmpV3Packet
{
  public Pdu Pdu { get; internal set; }
}

/// <summary>
/// A v3 user's names, secrets and protocols, and what discovery learnt of the agent's engine.
/// </summary>
public class SecureAgentParameters
{
  public OctetString SecurityName { get; } = new();
  public OctetString AuthenticationSecret { get; } = new();
  public OctetString PrivacySecret { get; } = new();
  public OctetString ContextName { get; } = new();
  public AuthenticationDigests Authentication { get; set; }
  public PrivacyProtocols Privacy { get; set; }
  public int EngineBoots { get; internal set; }
  public int EngineTime { get; internal set; }
  internal byte[] EngineId { get; set; } = [];
  internal DateTime EngineTimeReceived { get; set; }
  internal byte[] AuthenticationKey { get; private set; }
  internal byte[] PrivacyKey { get; private set; }

  internal bool Authenticates => AuthenticationSecret.Data.Length > 0;
  internal bool Encrypts => Authenticates && PrivacySecret.Data.Length > 0;
  internal bool UsesAes => Privacy is PrivacyProtocols.Aes or PrivacyProtocols.CFB_AES128;

  /// <summary>
  /// The agent's engine time is trusted for 150 seconds, RFC 3414's time window, after it was received.
  /// </summary>
  public bool ValidateEngineTime() => EngineId.Length > 0 && DateTime.UtcNow - EngineTimeReceived < TimeSpan.FromSeconds(150);

  /// <summary>
  /// Turns both secrets into keys localised to the discovered engine (RFC 3414 A.2).
  /// </summary>
  public void BuildCachedSecurityKeys()
  {
    AuthenticationKey = LocalizedKey(AuthenticationSecret.Data);
    PrivacyKey = LocalizedKey(PrivacySecret.Data);
  }

  private byte[] LocalizedKey(byte[] password)
  {
    if (password.Length == 0)
      return null;
    using HashAlgorithm hash = Authentication == AuthenticationDigests.SHA1 ? SHA1.Create() : MD5.Create();
    var key = hash.ComputeHash(Enumerable.Range(0, 1048576).Select(i => password[i % password.Length]).ToArray());
    return hash.ComputeHash([.. key, .. EngineId, .. key]);
  }

  internal byte[] Digest(byte[] message)
  {
    using HMAC hmac = Authentication == AuthenticationDigests.SHA1 ? new HMACSHA1(AuthenticationKey) : new HMACMD5(AuthenticationKey);
    return hmac.ComputeHash(message).Take(12).ToArray();
  }

  /// <summary>
  /// Encrypts or decrypts a scoped PDU; salt is the message's privacy parameters.
  /// </summary>
  internal byte[] Crypt(byte[] data, byte[] salt, int boots, int time, bool encrypt)
  {
    if (UsesAes)
    {
      using var aes = Aes.Create();
      aes.Mode = CipherMode.ECB;
      aes.Padding = PaddingMode.None;
      using var cipher = aes.CreateEncryptor(PrivacyKey.Take(16).ToArray(), null);
      var feedback = BigEndian(boots).Concat(BigEndian(time)).Concat(salt).ToArray();
      var output = new byte[data.Length];
      for (var i = 0; i < data.Length; i += 16)
      {
        var stream = cipher.TransformFinalBlock(feedback, 0, 16);
        for (var j = 0; j < 16 && i + j < data.Length; j++)
          output[i + j] = (byte) (data[i + j] ^ stream[j]);
        feedback = (encrypt ? output : data).Skip(i).Take(16).ToArray();
      }
      return output;
    }
    using var des = DES.Create();
    des.Mode = CipherMode.CBC;
    des.Padding = PaddingMode.None;
    var iv = PrivacyKey.Skip(8).Take(8).Select((b, i) => (byte) (b ^ salt[i])).ToArray();
    var key = PrivacyKey.Take(8).ToArray();
    using var transform = encrypt ? des.CreateEncryptor(key, iv) : des.CreateDecryptor(key, iv);
    return transform.TransformFinalBlock(data, 0, data.Length);
  }

  internal static byte[] BigEndian(int value) => BitConverter.GetBytes(value).Reverse().ToArray();
}

/// <summary>
/// An SNMPv3 agent: engine discovery, then requests under the user's keys. Timeout is in
/// milliseconds for each of 1 + retries attempts.
/// </summary>
public class UdpTarget(IPAddress ip, int port, int timeout, int retries) : IDisposable
{
  private static long salt = DateTime.UtcNow.Ticks;
  private readonly IPEndPoint peer = new(ip, port);
  private readonly UdpClient udp = new(ip.AddressFamily);

  public int Timeout { get; set; } = timeout;

  /// <summary>
  /// Asks for the agent's engine ID, boots and time with an empty unauthenticated request; true
  /// when it told them.
  /// </summary>
  public bool Discovery(SecureAgentParameters parameters)
  {
    parameters.EngineId = [];
    return Request(new Pdu(PduType.Get), parameters) != null && parameters.EngineId.Length > 0;
  }

  /// <summary>
  /// The agent's answer, or null when none came. Each answer updates the engine's boots and time.
  /// </summary>
  public SnmpV3Packet Request(Pdu pdu, SecureAgentParameters parameters)
  {
    var discovery = parameters.EngineId.Length == 0;
    var authenticate = !discovery && parameters.Authenticates;
    var encrypt = authenticate && parameters.Encrypts;
    var boots = discovery ? 0 : parameters.EngineBoots;
    var time = discovery ? 0 : parameters.EngineTime + (int) (DateTime.UtcNow - parameters.EngineTimeReceived).TotalSeconds;
    var clone = pdu.Clone();
    var request = clone.Encode();
    var scopedPdu = Ber.Tlv(0x30, Ber.Tlv(4, parameters.EngineId), Ber.Tlv(4, parameters.ContextName.Data), request);
    byte[] privacy = [];
    if (encrypt)
    {
      // DES's salt is the engine boots and a counter (RFC 3414 8.1.1.1), AES's a 64-bit counter (RFC 3826 3.1.2.1).
      var next = Interlocked.Increment(ref salt);
      privacy = SecureAgentParameters.BigEndian((int) (next >> 32)).Concat(SecureAgentParameters.BigEndian((int) next)).ToArray();
      if (!parameters.UsesAes)
        Array.Copy(SecureAgentParameters.BigEndian(boots), privacy, 4);
      Array.Resize(ref scopedPdu, parameters.UsesAes ? scopedPdu.Length : (scopedPdu.Length + 7) / 8 * 8);
      scopedPdu = Ber.Tlv(4, parameters.Crypt(scopedPdu, privacy, boots, time, true));
    }
    byte[] Message(byte[] authentication) => Ber.Tlv(0x30, Ber.Int((int) SnmpVersion.Ver3),
      Ber.Tlv(0x30, Ber.Int(clone.RequestId), Ber.Int(65507),
        Ber.Tlv(4, [(byte) (4 | (authenticate ? 1 : 0) | (encrypt ? 2 : 0))]), Ber.Int(3)),
      Ber.Tlv(4, Ber.Tlv(0x30, Ber.Tlv(4, parameters.EngineId), Ber.Int(boots), Ber.Int(time),
        Ber.Tlv(4, discovery ? [] : parameters.SecurityName.Data), Ber.Tlv(4, authentication), Ber.Tlv(4, privacy))),
      scopedPdu);
    var message = Message(authenticate ? new byte[12] : []);
    if (authenticate)
      message = Message(parameters.Digest(message));
    var answer = Ber.Exchange(udp, peer, message, Timeout, retries);
    return answer == null ? null : Decode(answer, parameters);
  }

  private static SnmpV3Packet Decode(byte[] answer, SecureAgentParameters parameters)
  {
    var message = Tlv.Read(answer, 0).Items;
    var flags = message[1].Items[2].Data[0];
    var security = message[2].Items[0].Items;
    parameters.EngineId = security[0].Data;
    parameters.EngineBoots = (int) security[1].Long;
    parameters.EngineTime = (int) security[2].Long;
    parameters.EngineTimeReceived = DateTime.UtcNow;
    if ((flags & 1) != 0)
    {
      var unsigned = (byte[]) answer.Clone();
      Array.Clear(unsigned, security[4].Start, security[4].Length);
      if (!parameters.Digest(unsigned).SequenceEqual(security[4].Data))
        throw new SnmpException("The answer failed its authentication check");
    }
    var scopedPdu = (flags & 2) == 0
      ? message[3]
      : Tlv.Read(parameters.Crypt(message[3].Data, security[5].Data, parameters.EngineBoots, parameters.EngineTime, false), 0);
    return new SnmpV3Packet { Pdu = Pdu.Decode(scopedPdu.Items[2]) };
  }

  public void Dispose() => udp.Close();
}
