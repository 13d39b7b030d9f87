/*
 * Tests the service's jobs, its task handler, its scheduler and the dispatch of IP pings and
 * computer scans, using small fakes that record their calls. TestDatabase builds a SQLite file
 * from schema.sql once per process, and each Scalar call opens its own connection to it. Test
 * classes that read or save assets run a throwaway query first so that the database exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;
using PrineMex.BL;
using PrineMex.BL.Jobs;
using PrineMex.Config;
using PrineMex.Deployment;
using PrineMex.Domain.Lec;
using PrineMex.Domain.Lec.Enums;
using PrineMex.Domain.Scanning;
using PrineMex.Interfaces;
using PrineMex.Jobs;
using PrineMex.LECServiceAgent.Interfaces.IBL;
using PrineMex.Queue;
using PrineMex.Ssdp;
using PrineMex.Threading;
using PrineMex.Utilities.BaseClasses;
using PrineMex.Utilities.Jobs;
using Ralvorix.Scanning;
using Xunit;

namespace Tests;

/// <summary>
/// The test database, made from db/schema.sql in the test's folder; tests/App.config names it.
/// </summary>
public static class TestDatabase
{
  /// <summary>
  /// Lazy's default mode runs this once even when test classes run in parallel. The current
  /// directory moves, process-wide, to the output folder so the relative test.db and schema.sql
  /// resolve there, and an old test.db is deleted so every run starts from the seed rows.
  /// </summary>
  private static readonly Lazy<bool> Created = new(() =>
  {
    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
    File.Delete("test.db");
    using var connection = new SqliteConnection("Data Source=test.db");
    connection.Open();
    new SqliteCommand(File.ReadAllText("schema.sql"), connection).ExecuteNonQuery();
    return true;
  });

  public static object Scalar(string sql, string value)
  {
    _ = Created.Value;
    using var connection = new SqliteConnection("Data Source=test.db");
    connection.Open();
    using var command = new SqliteCommand(sql, connection);
    command.Parameters.AddWithValue("@p0", value);
    return command.ExecuteScalar();
  }
}

public class JobTests
{
  private class EventLogScanning : IEventLogScanning
  {
    public int Checks;

    public void EventLogSchedule() => Checks++;
  }

  /// <summary>
  /// A null status makes GetCloudConfiguration return no configuration; every align and sync call
  /// is recorded, and alignThrows makes align fail after it has been recorded.
  /// </summary>
  private class Cloud(CloudConfigurationStatus? status, bool alignThrows) : ICloudApiManager, ICloudSyncStatusManager
  {
    public readonly List<string> Calls = [];

    public CloudConfiguration GetCloudConfiguration(string server) => status == null ? null : new() { Server = server, Status = status.Value };

    public void AlignInstallationDetails(CloudConfiguration configuration, string installationName)
    {
      Calls.Add("align");
      if (alignThrows)
        throw new InvalidOperationException("cloud down");
    }

    public void SyncFqdnToCloudIfChangedForSyncServer(CloudConfiguration configuration) => Calls.Add("sync");
  }

  private class Job : JobDefinition
  {
    public readonly ManualResetEvent Ran = new(false);
    public int Runs;

    public Job(bool triggerOnStartup) : base(TimeSpan.FromMilliseconds(200), null, true)
    {
      TriggerOnStartup = triggerOnStartup;
      InitialDelay = TimeSpan.FromSeconds(1.5);
    }

    public override void Execute(JobExecutionResultEventArgs e)
    {
      Interlocked.Increment(ref Runs);
      Ran.Set();
      throw new InvalidOperationException("a failing run");
    }
  }

  [Fact]
  public void EventLogScheduleRunsUnlessMigratingToNetworkDiscovery()
  {
    var scanConfig = new ScanConfiguration();
    var eventLogScanning = new EventLogScanning();
    var job = new EventLogScheduleJob(scanConfig, eventLogScanning);
    job.Execute(new JobExecutionResultEventArgs());
    Assert.Equal(1, eventLogScanning.Checks);
    // Once MigrateToNetworkDiscovery has a value the job only logs that it skips, so the count
    // stays at 1.
    scanConfig.TsysConfig.Config.MigrateToNetworkDiscovery = DateTime.Now;
    Assert.Contains("Skipping user schedule scanning", SnmpTests.Log(() => job.Execute(new JobExecutionResultEventArgs())));
    Assert.Equal(1, eventLogScanning.Checks);
    Assert.False(job.TriggerOnStartup);
  }

  /// <summary>
  /// Verified and Limited links align then sync; Pending or no configuration calls nothing; an
  /// align failure is logged and the sync after it never runs.
  /// </summary>
  [Theory]
  [InlineData(CloudConfigurationStatus.Verified, false, "align sync")]
  [InlineData(CloudConfigurationStatus.Limited, false, "align sync")]
  [InlineData(CloudConfigurationStatus.Pending, false, "")]
  [InlineData(null, false, "")]
  [InlineData(CloudConfigurationStatus.Verified, true, "align")]
  public void AlignCloudWorksOnlyForAVerifiedOrLimitedLink(CloudConfigurationStatus? status, bool alignThrows, string calls)
  {
    var cloud = new Cloud(status, alignThrows);
    var log = SnmpTests.Log(() => new AlignCloudInstallationDetailsJob(new ScanConfiguration(), cloud, cloud).Execute(new JobExecutionResultEventArgs()));
    Assert.Equal(calls, string.Join(" ", cloud.Calls));
    Assert.Equal(alignThrows, log.Contains("Error aligning cloud installation details"));
  }

  [Fact]
  public void TaskHandlerRunsAtMostMaxDeploymentThreadsAndThenTheQueuedOnes()
  {
    var scanConfig = new ScanConfiguration();
    ITaskHandler taskHandler = new TaskHandler(scanConfig);
    var gate = new ManualResetEvent(false);
    var started = 0;
    // Five tasks block on the gate, so after 300 ms exactly MaxDeploymentThreads have started;
    // opening the gate must run the rest and bring DeploymentThreads back to 0.
    var tasks = Enumerable.Range(0, 5).Select(_ => new Task(() =>
    {
      Interlocked.Increment(ref started);
      gate.WaitOne();
    })).ToList();
    tasks.ForEach(taskHandler.AddTask);
    Thread.Sleep(300);
    Assert.Equal(scanConfig.MaxDeploymentThreads, started);
    gate.Set();
    Assert.True(SpinWait.SpinUntil(() => started == 5 && scanConfig.DeploymentThreads == 0, 5000));

    // Tasks that end while others are added keep the running count within the limit and exact.
    int running = 0, most = 0, done = 0;
    // 2000 adds from parallel threads race with tasks finishing; each task records the peak of
    // concurrently running tasks, lock(tasks) serving only as a shared lock for that maximum.
    Parallel.For(0, 2000, _ => taskHandler.AddTask(new Task(() =>
    {
      var now = Interlocked.Increment(ref running);
      lock (tasks)
        most = Math.Max(most, now);
      Interlocked.Decrement(ref running);
      Interlocked.Increment(ref done);
    })));
    Assert.True(SpinWait.SpinUntil(() => done == 2000 && scanConfig.DeploymentThreads == 0, 10000), $"{done} done, {scanConfig.DeploymentThreads} counted");
    Assert.InRange(most, 1, scanConfig.MaxDeploymentThreads);
  }

  [Fact]
  public void SchedulerRunsAtStartupOrAfterTheInitialDelayAndGoesOnAfterAnError()
  {
    var scheduler = new JobScheduler();
    var atStartup = new Job(true);
    var delayed = new Job(false);
    scheduler.Start(atStartup);
    scheduler.Start(delayed);
    // Timing trace: the startup job must run within 150 ms; the delayed one must not run in the
    // next 1000 ms (about 1.15 s in all, under its 1.5 s InitialDelay) but must within the 1000 ms
    // after that. By then the startup job must have run more than three times, although every run
    // throws.
    Assert.True(atStartup.Ran.WaitOne(150));
    Assert.False(delayed.Ran.WaitOne(1000));
    Assert.True(delayed.Ran.WaitOne(1000));
    Assert.True(atStartup.Runs > 3);
    scheduler.Stop();
  }
}

/// <summary>
/// DispatchJob with the classes that the start joins to it.
/// </summary>
public class DispatchTests
{
  /// <summary>
  /// xUnit makes a new instance for each test, so these fields start fresh;
  /// ComputerWaitQueue.Instance is shared, so the constructor clears it.
  /// </summary>
  private readonly ScanConfiguration scanConfig = new();
  private readonly ThreadListManager threads = new();
  private readonly ProcessTableManager processTable = new();
  private readonly IpWaitQueue ipWaitQueue = new();
  private readonly ScanProgressManager scanProgress = new();
  private readonly DispatchJob job;

  public DispatchTests()
  {
    TestDatabase.Scalar("SELECT 1", "");
    var ssdpDiscovery = new SsdpDiscovery();
    // The stub's WaitForFirstDiscovery blocks until Discover has run, so calling it here keeps a
    // wait for the first discovery from hanging.
    ssdpDiscovery.Discover();
    ComputerWaitQueue.Instance.Clear();
    job = new DispatchJob(scanConfig, ssdpDiscovery, threads, processTable, ComputerWaitQueue.Instance, scanProgress, ipWaitQueue,
      new ComputerScanning(new DateTimeService(), scanProgress), new DateTimeService(), new AssetFactory(), new ThreadFactory(), new MemoryHelper());
  }

  /// <summary>
  /// One Execute must take the queued IP and start exactly one thread named SCAN_ plus the IP;
  /// after it ends, no IP is left in progress.
  /// </summary>
  private void PingOnce(string ip)
  {
    ipWaitQueue.Enqueue(new IpAddressToScan { IPToPing = ip, PingTimeOut = 1, ScanMethod = ScanMethod.IpAddressInRangeFound });
    job.Execute(new JobExecutionResultEventArgs());
    Assert.Equal("SCAN_" + ip, threads.IpThreadList.Single().TheThread.Name);
    threads.IpThreadList.Single().TheThread.Join();
    Assert.Empty(scanProgress.IpProcessList);
  }

  [Fact]
  public void AnAnsweringIpBecomesAnAssetOnTheComputerQueue()
  {
    PingOnce("127.0.0.1");
    var asset = ComputerWaitQueue.Instance.Single();
    Assert.Equal("IP__127.0.0.1", asset.AssetUnique);
    Assert.True(asset.WmiInfo.AddedToComputerQueue);
  }

  [Fact]
  public void AnExcludedIpIsSkippedWithoutAPingAndCounted()
  {
    var log = SnmpTests.Log(() => PingOnce("198.51.100.7"));
    Assert.Contains("Skipped IP scan for IP 198.51.100.7 (IpAddressInRangeFound): the IP is in an excluded IP range", log);
    Assert.Equal(1, scanConfig.TotalProcessed);
    Assert.Empty(ComputerWaitQueue.Instance);
  }

  [Fact]
  public void AQueuedAssetIsScannedSavedAndPruned()
  {
    ComputerWaitQueue.Instance.Enqueue(new ScanningAsset { AssetUnique = "SNMP-TEST", IpAddress = "127.0.0.1", ScanReference = "scan-1" });
    // The first Execute starts a thread and a process table entry keyed by ScanReference; once the
    // scan has saved the asset, the next Execute removes the finished thread, its entry and its
    // scan progress.
    job.Execute(new JobExecutionResultEventArgs());
    var thread = threads.ComputerThreadList.Single();
    Assert.Equal("scan-1", thread.UniqueScanId);
    Assert.True(processTable.ProcessTable.ContainsKey("scan-1"));
    thread.TheThread.Join();
    Assert.Equal("127.0.0.1", TestDatabase.Scalar("SELECT IPAddress FROM tblAssets WHERE AssetUnique = @p0", "SNMP-TEST"));
    job.Execute(new JobExecutionResultEventArgs());
    Assert.Empty(threads.ComputerThreadList);
    Assert.Empty(processTable.ProcessTable);
    Assert.Empty(scanProgress.Scans);
  }

  [Fact]
  public void AComputerThreadPastItsTimeoutIsAborted()
  {
    ComputerWaitQueue.Instance.Enqueue(new ScanningAsset { AssetUnique = "STUCK", IpAddress = "127.0.0.2", ScanReference = "scan-3" });
    job.Execute(new JobExecutionResultEventArgs());
    var thread = threads.ComputerThreadList.Single().TheThread;
    // A zero timeout makes the thread that the first Execute started overdue at the next Execute,
    // which must end it within a second and remove its entries.
    job.ComputerThreadTimeout = TimeSpan.Zero;
    job.Execute(new JobExecutionResultEventArgs());
    Assert.True(thread.Join(1000));
    Assert.Empty(threads.ComputerThreadList);
    Assert.Empty(processTable.ProcessTable);
    Assert.Empty(scanProgress.Scans);
  }

  [Fact]
  public void ADeviceThatDoesNotAnswerIsNotSaved()
  {
    var asset = new ScanningAsset { AssetUnique = "SILENT", IpAddress = "127.0.0.2", ScanReference = "scan-2" };
    var log = SnmpTests.Log(() => new ComputerScanning(new DateTimeService(), scanProgress).ScanOneComputer(new ThreadInfo { ScanningAsset = asset }));
    Assert.Contains("No SNMP answer from 127.0.0.2", log);
    Assert.Null(TestDatabase.Scalar("SELECT 1 FROM tblAssets WHERE AssetUnique = @p0", "SILENT"));
    Assert.Empty(scanProgress.Scans);
  }
}
