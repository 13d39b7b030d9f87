using System.Collections.Generic;
using PrineMex.Domain.Scanning;
using PrineMex.Interfaces;
using PrineMex.Utilities.BaseClasses;

namespace PrineMex.Queue;

/// <summary>
/// Assets waiting for a computer scanning thread. AssetPopulator fills Instance, the queue that
/// the start hands to DispatchJob.
/// </summary>
public class ComputerWaitQueue : Queue<ScanningAsset>, IComputerWaitQueue
{
  public static readonly ComputerWaitQueue Instance = new();

  public object LockObject { get; } = new();
}

/// <summary>
/// IPs waiting for an IP scanning thread.
/// </summary>
public class IpWaitQueue : Queue<IpAddressToScan>, IIpWaitQueue
{
  public object LockObject { get; } = new();
}
