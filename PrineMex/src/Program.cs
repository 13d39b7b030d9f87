/*
 * Wires the service by hand: one set of shared services is built and handed to the dispatch, event
 * log and cloud jobs. Each command-line argument becomes an IP on the wait queue before the
 * dispatch job starts. The main thread then blocks until Ctrl+C, which flags the service as
 * stopping and releases Main to stop the scheduler.
 */
using System;
using System.Threading;
using Ralvorix.Scanning;
using PrineMex.BL;
using PrineMex.BL.Jobs;
using PrineMex.Config;
using PrineMex.EventLogs;
using PrineMex.Jobs;
using PrineMex.LECServiceAgent;
using PrineMex.Logging;
using PrineMex.Queue;
using PrineMex.Ssdp;
using PrineMex.Threading;
using PrineMex.Utilities.BaseClasses;
using PrineMex.Utilities.Jobs;
using PrineMex.Utilities.PrineMexLifetime;
using PrineMex.Utilities.Threading;

namespace PrineMex;

/// <summary>
/// The scanning service's start: builds its classes, queues the IPs given on the command line for
/// IP scanning and runs the jobs on their schedules until Ctrl+C.
/// </summary>
public static class Program
{
  public static void Main(string[] args)
  {
    // Created first so that exceptions on threads started below are logged; the instance itself is
    // not kept.
    new ThreadExceptionHandler();
    var scanConfig = new ScanConfiguration();
    var dateTimeService = new DateTimeService();
    var scanProgressManager = new ScanProgressManager();
    var ipWaitQueue = new IpWaitQueue();
    // Queued before the scheduler starts, so the IPs are already waiting when the dispatch job
    // first runs.
    foreach (var ip in args)
      ipWaitQueue.Enqueue(new IpAddressToScan
      {
        IPToPing = ip,
        PingTimeOut = scanConfig.PingTimeout,
        ScanMethod = ScanMethod.IpAddressInRangeFound,
        ScanMethodDescription = "IP given on the command line"
      });
    var ssdpDiscovery = new SsdpDiscovery();
    var cloudServiceAgent = new CloudServiceAgent();
    var scheduler = new JobScheduler();
    // The same scanProgressManager goes to both the dispatch job and ComputerScanning, so progress
    // one sets is seen by the other.
    scheduler.Start(new DispatchJob(scanConfig, ssdpDiscovery, new ThreadListManager(), new ProcessTableManager(),
      ComputerWaitQueue.Instance, scanProgressManager, ipWaitQueue, new ComputerScanning(dateTimeService, scanProgressManager),
      dateTimeService, new AssetFactory(), new ThreadFactory(), new MemoryHelper()));
    scheduler.Start(new EventLogScheduleJob(scanConfig, new EventLogScanning()));
    // The one cloudServiceAgent serves as both the API manager and the sync manager.
    scheduler.Start(new AlignCloudInstallationDetailsJob(scanConfig, cloudServiceAgent, cloudServiceAgent));
    ssdpDiscovery.Discover();
    Logger.LogSection(LogSection.NONE, LogLevel.Informational, $"Service started with {args.Length} IPs to scan; Ctrl+C stops it");

    var stopped = new ManualResetEvent(false);
    Console.CancelKeyPress += (sender, e) =>
    {
      // Cancelling keeps the runtime from ending the process at once, so Main goes on to stop the
      // scheduler, which waits for running runs.
      e.Cancel = true;
      PrineMexLifetime.IsServiceStopping = true;
      stopped.Set();
    };
    stopped.WaitOne();
    scheduler.Stop();
    Logger.LogSection(LogSection.NONE, LogLevel.Informational, "Service stopped");
  }
}
