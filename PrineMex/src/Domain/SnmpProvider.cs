using System.Collections.Generic;
using SnmpSharpNet;

namespace PrineMex.Domain;

/// <summary>
/// What the SNMP providers share: a timeout in milliseconds and the requests a scan makes.
/// </summary>
public abstract class SnmpProvider
{
  protected SnmpProvider(int timeout)
  {
    Timeout = timeout;
  }

  public int Timeout { get; set; }

  public abstract SnmpVersion Version { get; }

  public abstract Dictionary<Oid, AsnType> Get(Pdu pdu, string context = "");

  public abstract bool Valid { get; }

  public abstract Dictionary<Oid, AsnType> GetBulk(string root, int expectedSize = 20);
}
