using System;
using System.Collections.Generic;
using Ralvorix.Scanning;

namespace PrineMex.Domain.Scanning;

public enum ScanProgressType { Pinging, Queued, Scanning }

/// <summary>
/// An asset on its way through a scan: found by the IP scan, queued, then scanned by a computer
/// scanning thread.
/// </summary>
public class ScanningAsset
{
  public string AssetUnique { get; set; }
  public string ScanReference { get; set; }
  public bool DontPing { get; set; }
  public bool SavePingedIP { get; set; }
  public bool ScanOnIP { get; set; }
  public string IpAddress { get; set; }
  public bool IPIgnoreWindows { get; set; }
  public bool IPIgnoreKnownWindows { get; set; }
  public bool NoSsh { get; set; }
  public int SshPort { get; set; }
  public int SipPort { get; set; }
  public ScanMethod ScanMethod { get; set; }
  public string ScanMethodDescription { get; set; }
  public DateTime LoggedOn { get; set; }
  public int PingTimeoutSeconds { get; set; }
  public int PingTTL { get; set; }
  public bool ForceFullRescan { get; set; }
  public ExtraDebugInfo DebugInfo { get; } = new();
  public LinkedList<string> MacAddresses { get; } = new();
  public WmiInfo WmiInfo { get; set; }
}

public class ExtraDebugInfo
{
  public string CustTTL { get; set; }
}

public static class ExtraDebugInfoEx
{
  /// <summary>
  /// The value a debug field takes next: the new value replaces the current one.
  /// </summary>
  public static string SetDebugField(string current, string value, BL.IScanConfig scanConfig) => value;
}

/// <summary>
/// The WMI session of an asset's scan. It stays open while the asset is on the computer queue.
/// </summary>
public class WmiInfo : IDisposable
{
  public bool AddedToComputerQueue { get; set; }

  public void Dispose()
  {
  }
}
