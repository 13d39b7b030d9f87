/*
 * Moves queued scan work into two capped pools of scan threads each time Execute runs, unless the
 * service is stopping or the Network Discovery migration check applies. Computer assets flow from
 * computerWaitQueue into ComputerThreadList, up to scanConfig.ComputerThreads. IP addresses flow
 * from ipWaitQueue into IpThreadList, up to scanConfig.IpScanThreads. Before filling, each pool is
 * pruned: finished threads are dropped and, with a feature toggle on, threads older than their
 * timeout are removed and aborted. All shared lists, queues and the process table are touched only
 * under the lock objects their managers expose, and a pool that stays full and unchanged past its
 * stuck timeout triggers a service restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ralvorix.FeatureToggles;
using Ralvorix.Scanning;
using PrineMex.BL;
using PrineMex.IBL;
using PrineMex.Logging;
using PrineMex.Utilities;
using PrineMex.Utilities.BaseClasses;
using PrineMex.Utilities.Caching;
using PrineMex.Utilities.Jobs;
using PrineMex.Utilities.PrineMexLifetime;
using PrineMex.Utilities.Strings;
using PrineMex.Utilities.Threading;
using PrineMex.Helper;
using PrineMex.Interfaces;
using PrineMex.Queue;
using PrineMex.Threading;
using PrineMex.Domain;
using PrineMex.Domain.Scanning;
using PrineMex.Utilities.Exceptions;

namespace PrineMex.Jobs;

public class DispatchJob : JobDefinition
{
  private readonly IScanConfig scanConfig;
  private readonly ISsdpDiscovery ssdpDiscovery;
  private readonly IThreadListManager threadListManager;
  private readonly IProcessTableManager processTableManager;
  private readonly IComputerWaitQueue computerWaitQueue;
  private readonly IScanProgressManager scanProgressManager;
  private readonly IIpWaitQueue ipWaitQueue;
  private readonly IComputerScanning computerScanning;
  private readonly IDateTimeService dateTimeService;
  private readonly IAssetFactory assetFactory;
  private readonly IThreadFactory threadFactory;
  private readonly IMemoryHelper memoryHelper;

  /// <summary>
  /// Time of the last add or remove in IpThreadList, written under LockIpThreadList.
  /// FillIpThreadList compares it with IpThreadStuckTimeout. It starts at construction, so the
  /// first stuck check counts from job creation.
  /// </summary>
  private DateTime ipThreadListChanged = DateTime.UtcNow;

  /// <summary>
  /// Plays the same role as ipThreadListChanged, but for the computer thread list.
  /// </summary>
  private DateTime computerThreadListChanged = DateTime.UtcNow;

  /// <summary>
  /// Age after which a live scan thread is removed and aborted, but only while
  /// IsScanQueueStuckAbortThreadsEnabled is on. An example follows at the IP check in
  /// RemoveIpFromIpThreadList.
  /// </summary>
  private TimeSpan computerThreadTimeout = TimeSpan.FromHours(3);

  private TimeSpan ipThreadTimeout = TimeSpan.FromHours(3);

  /// <summary>
  /// Time a full pool may go unchanged before the restart call. With the defaults this is an hour
  /// longer than the per-thread timeouts, so with the abort toggle on, old threads are normally
  /// removed first, which updates the change stamp.
  /// </summary>
  private TimeSpan computerThreadStuckTimeout = TimeSpan.FromHours(4);

  private TimeSpan ipThreadStuckTimeout = TimeSpan.FromHours(4);

  /// <summary>
  /// These four setters replace the defaults. Each value is read again on every run, so a change
  /// takes effect at the next Execute.
  /// </summary>
  public TimeSpan ComputerThreadTimeout
  {
    get
    {
      return computerThreadTimeout;
    }
    set
    {
      computerThreadTimeout = value;
    }
  }

  public TimeSpan IpThreadTimeout
  {
    get
    {
      return ipThreadTimeout;
    }
    set
    {
      ipThreadTimeout = value;
    }
  }

  public TimeSpan ComputerThreadStuckTimeout
  {
    get
    {
      return computerThreadStuckTimeout;
    }
    set
    {
      computerThreadStuckTimeout = value;
    }
  }

  public TimeSpan IpThreadStuckTimeout
  {
    get
    {
      return ipThreadStuckTimeout;
    }
    set
    {
      ipThreadStuckTimeout = value;
    }
  }

  public DispatchJob(IScanConfig scanConfig, ISsdpDiscovery ssdpDiscovery, IThreadListManager threadListManager,
    IProcessTableManager processTableManager, IComputerWaitQueue computerWaitQueue,
    IScanProgressManager scanProgressManager, IIpWaitQueue ipWaitQueue, IComputerScanning computerScanning,
    IDateTimeService dateTimeService, IAssetFactory assetFactory, IThreadFactory threadFactory,
    IMemoryHelper memoryHelper) : base(TimeSpan.FromMilliseconds(500), null, extentJobs: true)
  {
    this.scanConfig = scanConfig ?? throw new ArgumentNullException(nameof(scanConfig));
    this.ssdpDiscovery = ssdpDiscovery ?? throw new ArgumentNullException(nameof(ssdpDiscovery));
    this.threadListManager = threadListManager ?? throw new ArgumentNullException(nameof(threadListManager));
    this.processTableManager = processTableManager ?? throw new ArgumentNullException(nameof(processTableManager));
    this.computerWaitQueue = computerWaitQueue ?? throw new ArgumentNullException(nameof(computerWaitQueue));
    this.scanProgressManager = scanProgressManager ?? throw new ArgumentNullException(nameof(scanProgressManager));
    this.ipWaitQueue = ipWaitQueue ?? throw new ArgumentNullException(nameof(ipWaitQueue));
    this.computerScanning = computerScanning ?? throw new ArgumentNullException(nameof(computerScanning));
    this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
    this.assetFactory = assetFactory ?? throw new ArgumentNullException(nameof(assetFactory));
    this.threadFactory = threadFactory ?? throw new ArgumentNullException(nameof(threadFactory));
    this.memoryHelper = memoryHelper ?? throw new ArgumentNullException(nameof(memoryHelper));

    // Unlike EventLogScheduleJob, which sets this to false and adds an initial delay.
    TriggerOnStartup = true;

    // Both shared lists are emptied under their own locks, so the caps are counted from zero.
    // Entries left in threadListManager would otherwise take up slots that no thread of this job
    // fills.
    lock (this.threadListManager.LockComputerThreadList)
      this.threadListManager.ComputerThreadList.Clear();
    lock (this.threadListManager.LockIpThreadList)
      this.threadListManager.IpThreadList.Clear();
  }

  public override void Execute(JobExecutionResultEventArgs e)
  {
    if (PrineMexLifetime.IsServiceStopping)
      return;
    // With this migration state set, neither pool is filled. Queued assets and IPs stay in their
    // wait queues until the condition clears.
    if (FeatureTogglesProvider.IsMigrateToCloudEnabled && scanConfig.TsysConfig.Config.MigrateToNetworkDiscovery.HasValue)
    {
      Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose,
        "Skipping IP & computer scanning due to migrating to Network Discovery.");
      return;
    }
    // Sets invariant culture on the thread running the job. The IP scan threads set it again
    // themselves.
    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    new ThreadExceptionHandler();
    // Called before any queue is drained, so dispatch starts only after this call returns.
    ssdpDiscovery.WaitForFirstDiscovery();
    Logger.LogSection(LogSection.Dispatch, LogLevel.Informational, "Handling scan queues");
    // The computer pool is handled before the IP pool. Each fill prunes its own list before
    // counting free slots.
    FillComputerThreadList();
    FillIpThreadList();
  }

  /// <summary>
  /// Process the IP's from the wait queue into the pinger threads
  /// </summary>
  private void FillIpThreadList()
  {
    var ipThreadCount = RemoveIpFromIpThreadList();
    // Equality is only checked at a full pool. A pool that stays full with no add or remove since
    // ipThreadListChanged counts as stuck. For example, with a 4 h timeout, a full pool unchanged
    // since 08:00 restarts the service at the first run after 12:00.
    if (ipThreadCount == scanConfig.IpScanThreads)
    {
      if (FeatureTogglesProvider.IsScanQueueStuckRestartEnabled && ipThreadListChanged < DateTime.UtcNow.Subtract(IpThreadStuckTimeout))
      {
        Logger.Warn("IP scanning queue seems to be stuck for too long => restarting service");
        WindowsService.RestartService(Constants.ServiceName);
      }
      else
        Logger.LogSection(LogSection.Dispatch, LogLevel.Informational, $"Maximum number of IP scanning threads reached ({ipThreadCount})");
    }

    // Each pass takes at most one IP and then recounts the list. For example, with IpScanThreads
    // 10 and 7 live threads, at most 3 IPs are dequeued. If the count is already above the cap,
    // for instance after the cap was lowered, neither the equality check nor this loop runs.
    while (ipThreadCount < scanConfig.IpScanThreads)
    {
      IpAddressToScan newScanIp = null;
      // An empty queue returns from the whole method, not just the loop.
      lock (ipWaitQueue.LockObject)
      {
        // Lets peek at the list and make sure its not empty
        if (ipWaitQueue.Count > 0)
        {
          // Grab the next value in the list
          newScanIp = ipWaitQueue.Dequeue();
        }
        else
          return;
      }

      // If creating the thread throws, the IP has already been dequeued. It is logged and dropped,
      // and the loop moves on to the next queued IP.
      if (newScanIp != null)
        try
        {
          // IpProcessList marks the IP as in flight. It is added and removed under
          // ipWaitQueue.LockObject: here, in the thread's finally block and when a stuck thread is
          // aborted.
          lock (ipWaitQueue.LockObject)
            scanProgressManager.IpProcessList.Add(newScanIp.IPToPing);
          scanProgressManager.UpdateScan(newScanIp.IPToPing, newScanIp.IPToPing, ScanProgressType.Pinging);
          Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, "Add IP scanning thread for " + newScanIp.IPToPing);

          // This body runs on the new thread. It reads its IP from the IPThreadInfo passed in as
          // the second argument.
          var thread = threadFactory.CreateIpScanThread(e =>
          {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            new ThreadExceptionHandler();
            var newScanIp = e.NewScanIp;
            try
            {
              // Decision order: an excluded IP is never scanned. With Dontping set, shouldPing
              // stays true without a ping, leaving ttl at 0. Otherwise an ICMP ping decides, with
              // an ARP lookup as a fallback. For example, a host that drops pings but returns a
              // MAC over ARP is still scanned, and that MAC is put first in its MacAddresses.
              var shouldPing = true;
              var ttl = 0;
              // The exclude list is fetched by every IP thread, so changes to it apply to IPs
              // dispatched later.
              var checkExcludeIps = scanConfig.TsysIPExclude.GetData();
              var isIpExcluded = checkExcludeIps.Any(ip => ip.InRange(newScanIp.IPToPing));
              var noPingReason = "no reason recorded";
              if (isIpExcluded)
              {
                shouldPing = false;
                noPingReason = "the IP is in an excluded IP range";
              }
              if (!isIpExcluded && !newScanIp.Dontping)
              {
                shouldPing = NetworkHelper.PingMachine(newScanIp.IPToPing, newScanIp.PingTimeOut, out ttl);
                if (!shouldPing)
                {
                  newScanIp.MacAddress = NetworkHelper.GetMacAddress(IPAddress.Parse(newScanIp.IPToPing), out _, 2, false);
                  if (!string.IsNullOrEmpty(newScanIp.MacAddress))
                    shouldPing = true;
                  else
                    noPingReason = $"the IP did not answer an ICMP ping (timeout {newScanIp.PingTimeOut}s) or an ARP request";
                }
              }

              // Only reachable or no-ping hosts get an asset. The filled asset is handed to
              // AssetPopulator.SetScanningAsset.
              if (shouldPing)
              {
                // Now we need to setup the scan because the host is up
                var asset = assetFactory.Create();
                asset.DontPing = newScanIp.Dontping;
                asset.SavePingedIP = newScanIp.SavePingedIP;
                
                try
                {
                  // The IP-based unique key is "IP__" followed by the address, and ScanOnIP marks
                  // the asset as found by IP.
                  asset.AssetUnique = "IP__" + newScanIp.IPToPing;
                  asset.ScanOnIP = true;
                  asset.IpAddress = newScanIp.IPToPing;
                  asset.IPIgnoreWindows = newScanIp.IPIgnoreWindows;
                  asset.IPIgnoreKnownWindows = newScanIp.IPIgnoreKnownWindows;
                  asset.NoSsh = newScanIp.NoSsh;
                  asset.SshPort = newScanIp.SshPort;
                  asset.SipPort = newScanIp.SipPort;
                  asset.ScanMethod = newScanIp.ScanMethod;
                  asset.ScanMethodDescription = newScanIp.ScanMethodDescription;
                  asset.LoggedOn = dateTimeService.GetDatabaseDateTime();
                  asset.PingTimeoutSeconds = newScanIp.PingTimeOut;
                  asset.PingTTL = ttl;
                  asset.ForceFullRescan = newScanIp.ForceFullRescan;
                  asset.DebugInfo.CustTTL = ExtraDebugInfoEx.SetDebugField(asset.DebugInfo.CustTTL, ttl.ToString(), scanConfig);
                  if (!string.IsNullOrEmpty(newScanIp.MacAddress))
                    asset.MacAddresses.AddFirst(newScanIp.MacAddress);
                  AssetPopulator.SetScanningAsset(asset, scanConfig, dateTimeService);
                }
                catch (Exception exception)
                {
                  // Wait timeouts are logged as an important line without the exception. Any other
                  // failure is logged as an error with the exception.
                  var message = exception.GetInnermostExceptionMessage();
                  if (message.CaseInsensitiveContains("The wait operation timed out"))
                    Logger.LogSection(LogSection.Dispatch, LogLevel.Important, "Error setting the asset during the pinger. An error occurred while executing the command definition. The wait operation timed out.");
                  else
                    Logger.Error("Error setting the asset during the pinger: " + message + " ", exception);
                }
                finally
                {
                  // WmiInfo is disposed only when AddedToComputerQueue is explicitly false. When
                  // it is true, the asset was added to the computer queue and its WmiInfo is left
                  // for that path. A null WmiInfo is skipped.
                  if (asset.WmiInfo?.AddedToComputerQueue == false)
                    asset.WmiInfo?.Dispose();
                }
                memoryHelper.ForceGarbageCollector();
              }
              else
              {
                Logger.LogSection(LogSection.Dispatch,
                  LogLevel.Verbose,
                  $"Skipped IP scan for IP {newScanIp.IPToPing} ({newScanIp.ScanMethod}): {noPingReason}");
                // Skipped IPs, whether excluded or unreachable, are counted as processed here.
                // Scanned hosts are not counted on this path.
                scanConfig.IncrementTotalProcessed();
              }
            }
            catch (Exception ex)
            {
              Logger.DBG(ex, "Error during the pinger");
            }
            finally
            {
              // The finally block runs on every path, including exceptions. It clears the Pinging
              // progress entry and the in-flight marker set before the thread started.
              scanProgressManager.DeleteScan(newScanIp.IPToPing, newScanIp.IPToPing);
              lock (ipWaitQueue.LockObject)
                scanProgressManager.IpProcessList.Remove(newScanIp.IPToPing);
            }
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, "Ended IP scan for IP " + newScanIp.IPToPing);
          }, new IPThreadInfo()
          {
            NewScanIp = newScanIp
          });

          // The add and the change stamp share one lock with the pruning code, so the stuck check
          // never sees a new thread without an updated stamp.
          lock (threadListManager.LockIpThreadList)
          {
            threadListManager.IpThreadList.Add(thread);
            ipThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Add IP scanning thread for {newScanIp.IPToPing} (ID: {thread.TheThread.ManagedThreadId})");
          }
        }
        catch (Exception ex)
        {
          Logger.DBG(ex, "Error adding ip to ip thread list during dispatch");
        }

      // The count is read again from the list rather than incremented, so a failed create or an
      // empty dequeue cannot push the count past the real number of threads.
      lock (threadListManager.LockIpThreadList)
        ipThreadCount = threadListManager.IpThreadList.Count;
      if (ipThreadCount == scanConfig.IpScanThreads)
        Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Maximum number of IP scanning threads reached ({ipThreadCount})");
    }
  }

  /// <summary>
  /// Remove completed IP scanning threads from the list
  /// </summary>
  /// <returns>The number of IP scanning threads still created</returns>
  private int RemoveIpFromIpThreadList()
  {
    // Stays 0 if the loop throws, and the caller then treats the pool as empty.
    var threadCount = 0;
    var threadCutoff = DateTime.UtcNow.Subtract(IpThreadTimeout);
    lock (threadListManager.LockIpThreadList)
    {
      try
      {
        // Walks backwards so RemoveAt does not shift the indexes still to be visited.
        for (var i = threadListManager.IpThreadList.Count - 1; i >= 0; i--)
        {
          var oldThread = threadListManager.IpThreadList[i];
          // The IP is taken from the thread name by removing "SCAN_". It is used only in log
          // lines, and a null name gives null.
          var ipAddress = oldThread.TheThread.Name?.Replace("SCAN_", string.Empty);
          if (!oldThread.TheThread.IsAlive)
          {
            threadListManager.IpThreadList.RemoveAt(i);
            ipThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Remove IP scanning thread for {ipAddress} (ID: {oldThread.TheThread.ManagedThreadId})");
            continue;
          }

          // StartTime is compared with now minus IpThreadTimeout. For example, with 3 h at 15:00,
          // a thread started before 12:00 is treated as stuck.
          var shouldAbortStuckThread = FeatureTogglesProvider.IsScanQueueStuckAbortThreadsEnabled && oldThread.StartTime < threadCutoff;
          if (shouldAbortStuckThread)
          {
            threadListManager.IpThreadList.RemoveAt(i);
            ipThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Remove IP scanning thread for '{ipAddress}' (ID: {oldThread.TheThread.ManagedThreadId}) because it seems to be stuck");

            // The thread leaves the list whether or not the abort succeeds. The progress entry and
            // the IpProcessList entry are cleared here only when the abort returns within its time
            // limit. Abort is requested while LockIpThreadList is held, so this can block other
            // list users for up to 10 s.
            if (TryAbortThreadWithTimeout(oldThread, $"Error aborting IP scanning thread for '{ipAddress}' (ID: {oldThread.TheThread.ManagedThreadId})"))
            {
              scanProgressManager.DeleteScan(oldThread.UniqueScanId);
              lock (ipWaitQueue.LockObject)
                scanProgressManager.IpProcessList.Remove(oldThread.UniqueScanId);
            }
          }
        }

        threadCount = threadListManager.IpThreadList.Count;
      }
      catch (Exception ex)
      {
        Logger.DBG(ex, "Error removing ip from ip thread list during dispatch");
      }
    }

    return threadCount;
  }

  /// <summary>
  /// Process the computer assets from the wait queue into the computer scanning threads.
  /// </summary>
  private void FillComputerThreadList()
  {
    // Pruning first frees slots, and it updates computerThreadListChanged when any thread is
    // removed.
    RemoveAssetFromComputerThreadList();
    var computerThreadCount = 0;
    lock (threadListManager.LockComputerThreadList)
      computerThreadCount = threadListManager.ComputerThreadList.Count;
    // If the system lagged and threads are just not being scanned anymore (they still exist but their progress never
    // updates), restart the service. This will kill the scanning threads and restart the complete flow from scratch
    // again.
    var shouldRestartServiceAndDumpAndKillComputerThreads = computerThreadCount == scanConfig.ComputerThreads && FeatureTogglesProvider.IsScanQueueStuckRestartEnabled && computerThreadListChanged < DateTime.UtcNow.Subtract(ComputerThreadStuckTimeout);
    if (shouldRestartServiceAndDumpAndKillComputerThreads)
    {
      Logger.Warn("Computer scanning seems to be stuck for too long => restarting service");
      WindowsService.RestartService(Constants.ServiceName);
    }
    else if (computerThreadCount == scanConfig.ComputerThreads)
    {
      Logger.LogSection(LogSection.Dispatch, LogLevel.Informational, $"Maximum number of computer scanning threads reached ({computerThreadCount})");
    }

    while (computerThreadCount < scanConfig.ComputerThreads)
    {
      ScanningAsset newScanAsset = null;
      // A dequeue exception is logged, and newScanAsset stays null. The loop then recounts and
      // tries again. An empty queue returns from the method.
      lock (computerWaitQueue.LockObject)
      {
        try
        {
          // Lets peek at the list and make sure its not empty
          if (computerWaitQueue.Count > 0)
            // Grab the next value in the list
            newScanAsset = computerWaitQueue.Dequeue();
          else
            return;
        }
        catch (Exception ex)
        {
          Logger.DBG(ex, "Error dequeuing asset during dispatch");
        }
      }

      if (newScanAsset != null)
      {
        lock (processTableManager.LockProcessTable)
        {
          try
          {
            // Calculate if we should add the process
            var shouldAddProcess = newScanAsset.ScanMethod != ScanMethod.IpAddressInRangeFound &&
                                    !processTableManager.ProcessTable.ContainsKey(newScanAsset.ScanReference);
            if (shouldAddProcess)
              processTableManager.ProcessTable.Add(newScanAsset.ScanReference,
                (newScanAsset.AssetUnique.ToLower(), newScanAsset.IpAddress));
          }
          catch (Exception ex)
          {
            Logger.DBG(ex, "Error adding asset " + newScanAsset.AssetUnique + " to process table during dispatch");
          }
        }

        // The Queued progress entry is written before the thread is created, so it appears even if
        // thread creation then fails.
        scanProgressManager.UpdateScan(newScanAsset.AssetUnique, newScanAsset.ScanReference, ScanProgressType.Queued);
        try
        {
          Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose,
            "Add computer scanning thread for '" + newScanAsset.AssetUnique + "'");
          // Each computer thread runs computerScanning.ScanOneComputer on the ThreadInfo that
          // carries its asset.
          var thread = threadFactory.CreateComputerScanThread(computerScanning.ScanOneComputer, new ThreadInfo()
          {
            ScanningAsset = newScanAsset
          });
          lock (threadListManager.LockComputerThreadList)
          {
            threadListManager.ComputerThreadList.Add(thread);
            computerThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Add computer scanning thread for '{newScanAsset.AssetUnique}' (ID: {thread.TheThread.ManagedThreadId})");
          }
        }
        catch (Exception ex)
        {
          Logger.DBG(ex, "Error adding thread to my thread list during dispatch");
        }
      }

      lock (threadListManager.LockComputerThreadList)
        computerThreadCount = threadListManager.ComputerThreadList.Count;
      if (computerThreadCount == scanConfig.ComputerThreads)
        Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Maximum number of computer scanning threads reached ({computerThreadCount})");
    }
  }

  /// <summary>
  /// Remove completed computer assets from the computer scanning thread list
  /// </summary>
  private void RemoveAssetFromComputerThreadList()
  {
    // IDs are collected under the thread list lock and removed from the process table afterwards.
    // This way the two locks are never held together in this method.
    var removedScanIds = new List<string>();
    var threadCutoff = DateTime.UtcNow.Subtract(ComputerThreadTimeout);
    lock (threadListManager.LockComputerThreadList)
    {
      try
      {
        for (var i = threadListManager.ComputerThreadList.Count - 1; i >= 0; i--)
        {
          var oldThread = threadListManager.ComputerThreadList[i];
          if (!oldThread.TheThread.IsAlive)
          {
            // Keys are lower-cased, in step with the lower-cased AssetUnique kept in the process
            // table values.
            removedScanIds.Add(MyStrings.LCase(oldThread.UniqueScanId));
            threadListManager.ComputerThreadList.RemoveAt(i);
            computerThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Remove computer scanning thread for '{oldThread.TheThread.Name}' (ID: {oldThread.TheThread.ManagedThreadId})");
            continue;
          }

          var shouldAbortStuckThread = FeatureTogglesProvider.IsScanQueueStuckAbortThreadsEnabled && oldThread.StartTime < threadCutoff;
          if (shouldAbortStuckThread)
          {
            removedScanIds.Add(MyStrings.LCase(oldThread.UniqueScanId));
            threadListManager.ComputerThreadList.RemoveAt(i);
            computerThreadListChanged = DateTime.UtcNow;
            Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Remove computer scanning thread for '{oldThread.TheThread.Name}' (ID: {oldThread.TheThread.ManagedThreadId}) because it seems to be stuck");

            // Only the progress entry is cleared after a timely abort. The process table entry
            // goes through removedScanIds either way.
            if (TryAbortThreadWithTimeout(oldThread, $"Error aborting computer scanning thread for '{oldThread.TheThread.Name}' (ID: {oldThread.TheThread.ManagedThreadId})"))
              scanProgressManager.DeleteScan(oldThread.UniqueScanId);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.DBG(ex, "Error adding computer scanning thread to process remove list during dispatch");
      }
    }

    // Skips taking the process table lock when nothing was removed.
    if (removedScanIds.Count <= 0)
      return;
    lock (processTableManager.LockProcessTable)
    {
      foreach (var uniqueScanId in removedScanIds)
        try
        {
          // Each removal has its own try block, so one failing ID does not stop the rest.
          if (processTableManager.ProcessTable.ContainsKey(uniqueScanId))
            processTableManager.ProcessTable.Remove(uniqueScanId);
        }
        catch (Exception ex)
        {
          Logger.DBG(ex, "Error removing process from process table during dispatch");
        }
    }
  }

  /// <summary>
  /// Tries to abort a thread with a 10 second timeout.
  /// </summary>
  private bool TryAbortThreadWithTimeout(ScanThread thread, string failureMessage)
  {
    try
    {
      // Abort runs on a pool task and races a 10 s delay. The method returns true only when the
      // abort task finishes first.
      var abortCts = new CancellationTokenSource();
      var abortTask = Task.Run(() => thread.TheThread.Abort(), abortCts.Token);

      var delayCts = new CancellationTokenSource();
      var delayTask = Task.Delay(10000, delayCts.Token);
      if (Task.WhenAny(abortTask, delayTask).GetAwaiter().GetResult() == delayTask)
      {
        // Cancelling this token only prevents the delegate from starting if it has not started
        // yet. An Abort call already running keeps going after false is returned.
        abortCts.Cancel();
        return false;
      }
      else
      {
        // Cancels the pending delay so its timer does not run out the full 10 s.
        delayCts.Cancel();
      }

      return true;
    }
    catch (Exception exception)
    {
      // Any exception is logged at verbose level with the caller's message, and the method reports
      // false.
      Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"{failureMessage}: {exception.Message}");
      return false;
    }
  }
}
