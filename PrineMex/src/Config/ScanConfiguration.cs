/*
 * Most settings are read once, when the object is built. The exclusion ranges and the migration
 * date load through CachedData on first use and are kept after that. Unset numeric settings read
 * as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PrineMex.BL;
using PrineMex.Utilities;
using PrineMex.Utilities.BaseClasses;
using PrineMex.Utilities.Caching;

namespace PrineMex.Config;

/// <summary>
/// The service's settings, read from App.config, and the counts its jobs keep.
/// </summary>
public class ScanConfiguration : IScanConfig
{
  /// <summary>
  /// Changed only through Interlocked in IncrementTotalProcessed, so increments from concurrent
  /// threads are not lost.
  /// </summary>
  private int totalProcessed;

  public string ThisServer { get; } = Environment.MachineName;
  public int ComputerThreads { get; } = ConfigurationReader.GetIntSetting("ComputerThreads");
  public int IpScanThreads { get; } = ConfigurationReader.GetIntSetting("IpScanThreads");
  public int PingTimeout { get; } = ConfigurationReader.GetIntSetting("PingTimeout");
  public int MaxDeploymentThreads { get; } = ConfigurationReader.GetIntSetting("MaxDeploymentThreads");
  public int DeploymentThreads { get; set; }
  public int TotalProcessed => totalProcessed;

  /// <summary>
  /// The IPExclude setting: ranges "first-last" separated by ';'.
  /// </summary>
  public CachedData<List<IpRange>> TsysIPExclude { get; } = new(() =>
    (ConfigurationReader.GetSetting("IPExclude") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
      .Select(range => range.Split('-')).Select(ends => new IpRange(ends[0].Trim(), ends[1].Trim())).ToList());

  /// <summary>
  /// An unset or unparsable MigrateToNetworkDiscovery gives null.
  /// </summary>
  public CachedData<TsysConfig> TsysConfig { get; } = new(() => new TsysConfig
  {
    MigrateToNetworkDiscovery = DateTime.TryParse(ConfigurationReader.GetSetting("MigrateToNetworkDiscovery"), out var date) ? date : null
  });

  public void IncrementTotalProcessed() => Interlocked.Increment(ref totalProcessed);
}
