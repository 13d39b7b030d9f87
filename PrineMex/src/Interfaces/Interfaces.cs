using System;
using System.Collections.Generic;
using PrineMex.Domain.Scanning;
using PrineMex.Threading;
using PrineMex.Utilities.BaseClasses;

namespace PrineMex.Interfaces;

public interface IEventLogScanning
{
  void EventLogSchedule();
}

public interface ISsdpDiscovery
{
  /// <summary>
  /// Blocks until the first discovery has finished.
  /// </summary>
  void WaitForFirstDiscovery();
}

public interface IThreadListManager
{
  List<ScanThread> ComputerThreadList { get; }
  List<ScanThread> IpThreadList { get; }
  object LockComputerThreadList { get; }
  object LockIpThreadList { get; }
}

/// <summary>
/// Creates and starts the scanning threads.
/// </summary>
public interface IThreadFactory
{
  ScanThread CreateIpScanThread(Action<IPThreadInfo> work, IPThreadInfo info);
  ScanThread CreateComputerScanThread(Action<ThreadInfo> work, ThreadInfo info);
}

/// <summary>
/// The computer scans in progress, keyed by scan reference: the asset key and its IP.
/// </summary>
public interface IProcessTableManager
{
  Dictionary<string, (string, string)> ProcessTable { get; }
  object LockProcessTable { get; }
}

public interface IDateTimeService
{
  DateTime GetDatabaseDateTime();
}

public interface IMemoryHelper
{
  void ForceGarbageCollector();
}

public interface IComputerWaitQueue
{
  object LockObject { get; }
  int Count { get; }
  ScanningAsset Dequeue();
  void Enqueue(ScanningAsset asset);
}

public interface IIpWaitQueue
{
  object LockObject { get; }
  int Count { get; }
  IpAddressToScan Dequeue();
  void Enqueue(IpAddressToScan ip);
}
