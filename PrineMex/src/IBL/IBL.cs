using System.Collections.Generic;
using PrineMex.Domain.Scanning;
using PrineMex.Threading;

namespace PrineMex.IBL;

public interface IComputerScanning
{
  void ScanOneComputer(ThreadInfo info);
}

public interface IAssetFactory
{
  ScanningAsset Create();
}

/// <summary>
/// What each scan is doing, by scan reference, and the IPs being pinged.
/// </summary>
public interface IScanProgressManager
{
  List<string> IpProcessList { get; }
  void UpdateScan(string name, string scanReference, ScanProgressType progress);
  void DeleteScan(string scanReference);
  void DeleteScan(string name, string scanReference);
}
