// Stand-in for SSDP discovery, which needs multicast on a real network: only loopback traffic is
// allowed here. It finds no devices; its first discovery completes when the start runs Discover.
using System.Threading;
using PrineMex.Interfaces;
using PrineMex.Logging;

namespace PrineMex.Ssdp;

public class SsdpDiscovery : ISsdpDiscovery
{
  private readonly ManualResetEvent firstDiscovery = new(false);

  public void Discover()
  {
    Logger.LogSection(LogSection.NONE, LogLevel.Informational, "SSDP discovery finished: no devices found");
    firstDiscovery.Set();
  }

  public void WaitForFirstDiscovery() => firstDiscovery.WaitOne();
}
