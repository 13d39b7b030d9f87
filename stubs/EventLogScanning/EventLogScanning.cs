// Stand-in for the Windows event log scanner, which reads event logs of Windows machines over WMI
// that this host lacks: it logs each scheduled check.
using PrineMex.Interfaces;
using PrineMex.Logging;

namespace PrineMex.EventLogs;

public class EventLogScanning : IEventLogScanning
{
  public void EventLogSchedule() =>
    Logger.LogSection(LogSection.EventLogSchedule, LogLevel.Informational, "Checking event log schedules: no Windows machines to read over WMI");
}
