/*
 * The settings and shared counters a scan run reads: thread counts, the cached exclusion ranges
 * and migration date, and the deployment task count it adjusts.
 */
using System.Collections.Generic;
using PrineMex.Utilities.BaseClasses;
using PrineMex.Utilities.Caching;

namespace PrineMex.BL;

public interface IScanConfig
{
  string ThisServer { get; }
  int ComputerThreads { get; }
  int IpScanThreads { get; }
  CachedData<List<IpRange>> TsysIPExclude { get; }
  CachedData<TsysConfig> TsysConfig { get; }

  /// <summary>
  /// The number of deployment tasks running now.
  /// </summary>
  int DeploymentThreads { get; set; }

  int MaxDeploymentThreads { get; }
  void IncrementTotalProcessed();
}
