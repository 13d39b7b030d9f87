// Stand-in for the cloud service agent: the cloud server can't be had here. The link status comes
// from the CloudLinkStatus setting (no setting: not linked), the installation details are logged
// instead of sent, and an FQDN sync is logged only when this machine's FQDN changed since the last.
using System;
using System.Net;
using PrineMex.Domain.Lec;
using PrineMex.Domain.Lec.Enums;
using PrineMex.LECServiceAgent.Interfaces.IBL;
using PrineMex.Logging;
using PrineMex.Utilities;

namespace PrineMex.LECServiceAgent;

public class CloudServiceAgent : ICloudApiManager, ICloudSyncStatusManager
{
  private string syncedFqdn;

  public CloudConfiguration GetCloudConfiguration(string server) => new()
  {
    Server = server,
    Status = Enum.TryParse(ConfigurationReader.GetSetting("CloudLinkStatus"), out CloudConfigurationStatus status) ? status : CloudConfigurationStatus.NotLinked
  };

  public void AlignInstallationDetails(CloudConfiguration configuration, string installationName) =>
    Logger.LogSection(LogSection.NONE, LogLevel.Informational,
      $"Cloud ({configuration.Status}): would send installation {installationName ?? configuration.Server}, {Environment.OSVersion}, {Environment.ProcessorCount} processors");

  public void SyncFqdnToCloudIfChangedForSyncServer(CloudConfiguration configuration)
  {
    var fqdn = Dns.GetHostEntry(Dns.GetHostName()).HostName;
    if (fqdn == syncedFqdn)
      return;
    syncedFqdn = fqdn;
    Logger.LogSection(LogSection.NONE, LogLevel.Informational, $"Cloud ({configuration.Status}): would sync FQDN {fqdn}");
  }
}
