/*
 * Turns an SNMPv3 report packet into a report name and that name into a readable message. FixedPdu
 * builds a Get from a ready binding list.
 */
using System.Linq;
using SnmpSharpNet;

namespace PrineMex.Utilities.SNMP;

/// <summary>
/// Which USM report an SNMPv3 answer carries: the usmStats counter (RFC 3414) in its bindings.
/// </summary>
public static class SNMPV3ReportError
{
  private static readonly string[] Reports =
    ["UnsupportedSecurityLevel", "NotInTimeWindow", "UnknownUserName", "UnknownEngineId", "WrongDigest", "DecryptionError"];

  public static string TranslateError(SnmpV3Packet packet)
  {
    var oids = packet.Pdu.VbList.Select(vb => vb.Oid.ToString()).ToList();
    // Name i matches the OID ending 15.1.1.(i+1).0, so WrongDigest at index 4 matches
    // 1.3.6.1.6.3.15.1.1.5.0. If several match, the first in array order wins; if none does, the
    // result is UnknownReport.
    return Reports.Where((report, i) => oids.Contains($"1.3.6.1.6.3.15.1.1.{i + 1}.0")).DefaultIfEmpty("UnknownReport").First();
  }
}

public static class SnmpV3ErrorTranslator
{
  /// <summary>
  /// Any name not listed, including UnknownReport, gets the generic message.
  /// </summary>
  public static string MakeErrorHumanReadable(string report) => report switch
  {
    "UnsupportedSecurityLevel" => "The device does not allow this user the security level asked for: check whether it needs authentication or privacy.",
    "NotInTimeWindow" => "The device's engine time did not match the request; its clock or boot count changed while it was scanned.",
    "UnknownUserName" => "The device does not know this SNMPv3 user.",
    "UnknownEngineId" => "The device did not recognise the engine ID of the request.",
    "WrongDigest" => "The authentication password or protocol is wrong.",
    "DecryptionError" => "The device could not decrypt the request: the privacy password or protocol is wrong.",
    _ => "The device answered with a report that is not known."
  };
}

/// <summary>
/// A Get of the given bindings.
/// </summary>
public class FixedPdu : Pdu
{
  public FixedPdu(VbCollection vbList) : base(PduType.Get)
  {
    // Copies the given bindings into the Pdu's own list.
    VbList.AddRange(vbList);
  }
}
