using System.Net;
using Ralvorix.Scanning;

namespace PrineMex.Utilities.BaseClasses;

/// <summary>
/// An IP waiting on the IP wait queue to be pinged, with how its asset is to be scanned.
/// </summary>
public class IpAddressToScan
{
  public string IPToPing { get; set; }
  public bool Dontping { get; set; }
  public int PingTimeOut { get; set; }
  public string MacAddress { get; set; }
  public bool SavePingedIP { get; set; }
  public bool IPIgnoreWindows { get; set; }
  public bool IPIgnoreKnownWindows { get; set; }
  public bool NoSsh { get; set; }
  public int SshPort { get; set; }
  public int SipPort { get; set; }
  public ScanMethod ScanMethod { get; set; }
  public string ScanMethodDescription { get; set; }
  public bool ForceFullRescan { get; set; }
}

/// <summary>
/// A range of IPv4 addresses, both ends included.
/// </summary>
public class IpRange
{
  private readonly uint start;
  private readonly uint end;

  public IpRange(string start, string end)
  {
    this.start = ToNumber(start);
    this.end = ToNumber(end);
  }

  public bool InRange(string ip)
  {
    var number = ToNumber(ip);
    return number >= start && number <= end;
  }

  private static uint ToNumber(string ip)
  {
    var bytes = IPAddress.Parse(ip).GetAddressBytes();
    return (uint) (bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
  }
}
