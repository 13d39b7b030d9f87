// Stand-in for the remote feature-toggle service, which can't be had here: each toggle is read
// from the service's appSettings, 1 meaning on. ScanMethod tells how an asset came to be scanned.
using PrineMex.Utilities;

namespace Ralvorix.FeatureToggles
{
  public static class FeatureTogglesProvider
  {
    public static bool IsMigrateToCloudEnabled => ConfigurationReader.GetIntSetting("IsMigrateToCloudEnabled") == 1;

    public static bool IsScanQueueStuckRestartEnabled => ConfigurationReader.GetIntSetting("IsScanQueueStuckRestartEnabled") == 1;

    public static bool IsScanQueueStuckAbortThreadsEnabled => ConfigurationReader.GetIntSetting("IsScanQueueStuckAbortThreadsEnabled") == 1;
  }
}

namespace Ralvorix.Scanning
{
  public enum ScanMethod { None, IpAddressInRangeFound }
}
