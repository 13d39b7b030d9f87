using PrineMex.Domain.Lec;

namespace PrineMex.LECServiceAgent.Interfaces.IBL;

public interface ICloudApiManager
{
  CloudConfiguration GetCloudConfiguration(string server);
}

public interface ICloudSyncStatusManager
{
  /// <param name="installationName">The name the cloud shows; null sends the server's own.</param>
  void AlignInstallationDetails(CloudConfiguration configuration, string installationName);

  void SyncFqdnToCloudIfChangedForSyncServer(CloudConfiguration configuration);
}
