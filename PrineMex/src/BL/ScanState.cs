/*
 * Small services the dispatch shares: scan progress by reference, the process table and its lock,
 * asset creation, forced collection, and the database. Database.Open returns an already opened
 * connection that the caller must dispose. DateTimeService opens a fresh connection on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using PrineMex.Domain.Scanning;
using PrineMex.IBL;
using PrineMex.Interfaces;
using PrineMex.Logging;
using PrineMex.Utilities;

namespace PrineMex.BL;

public class ScanProgressManager : IScanProgressManager
{
  public ConcurrentDictionary<string, ScanProgressType> Scans { get; } = new();
  public List<string> IpProcessList { get; } = [];

  public void UpdateScan(string name, string scanReference, ScanProgressType progress)
  {
    // The indexer adds or overwrites, so repeated updates of one reference only move it to its new
    // stage.
    Scans[scanReference] = progress;
    Logger.LogSection(LogSection.Dispatch, LogLevel.Verbose, $"Scan of {name}: {progress}");
  }

  public void DeleteScan(string scanReference) => Scans.TryRemove(scanReference, out _);

  /// <summary>
  /// The name is not used. Removal goes by reference alone, and an absent reference is ignored.
  /// </summary>
  public void DeleteScan(string name, string scanReference) => DeleteScan(scanReference);
}

public class ProcessTableManager : IProcessTableManager
{
  public Dictionary<string, (string, string)> ProcessTable { get; } = [];
  public object LockProcessTable { get; } = new();
}

public class AssetFactory : IAssetFactory
{
  public ScanningAsset Create() => new();
}

public class MemoryHelper : IMemoryHelper
{
  public void ForceGarbageCollector() => GC.Collect();
}

/// <summary>
/// The database that the service and the web console share, named by the Database setting.
/// </summary>
public static class Database
{
  public static SqliteConnection Open()
  {
    var connection = new SqliteConnection(ConfigurationReader.GetSetting("Database"));
    connection.Open();
    return connection;
  }
}

public class DateTimeService : IDateTimeService
{
  /// <summary>
  /// The database's clock, in UTC.
  /// </summary>
  public DateTime GetDatabaseDateTime()
  {
    using var connection = Database.Open();
    using var command = new SqliteCommand("SELECT datetime('now')", connection);
    // SQLite's datetime('now') returns UTC text with no zone, so the parsed value has Kind
    // Unspecified, not Utc.
    return DateTime.Parse((string) command.ExecuteScalar());
  }
}
