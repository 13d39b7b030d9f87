using System;
using System.Collections.Generic;
using System.Threading;
using PrineMex.Domain.Scanning;
using PrineMex.Interfaces;
using PrineMex.Utilities.Strings;

namespace PrineMex.Threading;

public class ThreadInfo
{
  public ScanningAsset ScanningAsset { get; set; }
}

/// <summary>
/// A scanning thread, when it started (UTC) and the id its scan progress is kept under.
/// </summary>
public class ScanThread
{
  public Thread TheThread { get; set; }
  public DateTime StartTime { get; set; }
  public string UniqueScanId { get; set; }
}

public class ThreadListManager : IThreadListManager
{
  public List<ScanThread> ComputerThreadList { get; } = [];
  public List<ScanThread> IpThreadList { get; } = [];
  public object LockComputerThreadList { get; } = new();
  public object LockIpThreadList { get; } = new();
}

/// <summary>
/// IP threads are named SCAN_&lt;ip&gt; and keyed by their IP; a computer thread is named after its
/// asset and keyed by its scan reference in lower case, as the process table is.
/// </summary>
public class ThreadFactory : IThreadFactory
{
  public ScanThread CreateIpScanThread(Action<IPThreadInfo> work, IPThreadInfo info)
  {
    info.ThreadName = "SCAN_" + info.NewScanIp.IPToPing;
    return Start(() => work(info), info.ThreadName, info.NewScanIp.IPToPing);
  }

  public ScanThread CreateComputerScanThread(Action<ThreadInfo> work, ThreadInfo info) =>
    Start(() => work(info), info.ScanningAsset.AssetUnique, MyStrings.LCase(info.ScanningAsset.ScanReference));

  private static ScanThread Start(ThreadStart work, string name, string uniqueScanId)
  {
    var scanThread = new ScanThread
    {
      TheThread = new Thread(work) { Name = name, IsBackground = true },
      StartTime = DateTime.UtcNow,
      UniqueScanId = uniqueScanId
    };
    scanThread.TheThread.Start();
    return scanThread;
  }
}
