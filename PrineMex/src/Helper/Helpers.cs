using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using PrineMex.BL;
using PrineMex.Domain.Scanning;
using PrineMex.Interfaces;
using PrineMex.Logging;
using PrineMex.Queue;

namespace PrineMex.Helper;

public static class NetworkHelper
{
  /// <summary>
  /// True when ip answers an ICMP echo within timeoutSeconds; ttl is the time to live of the reply.
  /// </summary>
  public static bool PingMachine(string ip, int timeoutSeconds, out int ttl)
  {
    using var ping = new Ping();
    var reply = ping.Send(ip, timeoutSeconds * 1000);
    ttl = reply.Options?.Ttl ?? 0;
    return reply.Status == IPStatus.Success;
  }

  /// <summary>
  /// The MAC address that this host's ARP table holds for address, read up to retries times a
  /// second apart, or empty. An address on no local subnet is remote: its entry would be a
  /// router's, so it gives empty unless allowRemote is set.
  /// </summary>
  public static string GetMacAddress(IPAddress address, out bool isRemote, int retries, bool allowRemote)
  {
    var target = address.GetAddressBytes();
    isRemote = !NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
      .Where(local => local.IPv4Mask != null && local.Address.AddressFamily == address.AddressFamily)
      .Any(local => local.Address.GetAddressBytes().Zip(local.IPv4Mask.GetAddressBytes(), (b, mask) => b & mask)
        .SequenceEqual(target.Zip(local.IPv4Mask.GetAddressBytes(), (b, mask) => b & mask)));
    for (var i = 0; i < retries && (allowRemote || !isRemote); i++)
    {
      // /proc/net/arp: IP address, HW type, flags (0x2 once resolved), HW address, mask, device.
      var entry = File.ReadAllLines("/proc/net/arp").Skip(1).Select(line => line.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries))
        .FirstOrDefault(fields => fields[0] == address.ToString() && fields[2] == "0x2");
      if (entry != null)
        return entry[3].ToUpperInvariant();
      Thread.Sleep(1000);
    }
    return string.Empty;
  }
}

public static class AssetPopulator
{
  /// <summary>
  /// Gives the asset its scan reference and WMI session and puts it on the computer wait queue.
  /// </summary>
  public static void SetScanningAsset(ScanningAsset asset, IScanConfig scanConfig, IDateTimeService dateTimeService)
  {
    asset.ScanReference = Guid.NewGuid().ToString();
    asset.WmiInfo = new WmiInfo();
    lock (ComputerWaitQueue.Instance.LockObject)
      ComputerWaitQueue.Instance.Enqueue(asset);
    asset.WmiInfo.AddedToComputerQueue = true;
    Logger.LogSection(LogSection.Dispatch, LogLevel.Informational,
      $"Asset {asset.AssetUnique} (TTL {asset.PingTTL}) queued for computer scanning");
  }
}
