/*
 * Runs eventLogScanning.EventLogSchedule each time the job fires. It skips the call, logging only
 * a verbose line, when the cloud migration toggle is on and MigrateToNetworkDiscovery has a value.
 * The constructor passes a one-minute span to the base, does not trigger on startup, and delays
 * the first run by one minute.
 */
using System;
using Ralvorix.FeatureToggles;
using PrineMex.BL;
using PrineMex.Logging;
using PrineMex.Utilities.Jobs;
using PrineMex.Interfaces;

namespace PrineMex.Jobs;

public class EventLogScheduleJob : JobDefinition
{
  private readonly IEventLogScanning eventLogScanning;
  private readonly IScanConfig scanConfiguration;

  public EventLogScheduleJob(IScanConfig scanConfiguration, IEventLogScanning eventLogScanning) : base(
    TimeSpan.FromMinutes(1.0), null, extentJobs: true)
  {
    this.scanConfiguration = scanConfiguration ?? throw new ArgumentNullException(nameof(scanConfiguration));
    this.eventLogScanning = eventLogScanning ?? throw new ArgumentNullException(nameof(eventLogScanning));
    TriggerOnStartup = false;
    InitialDelay = TimeSpan.FromMinutes(1.0);
  }

  public override void Execute(JobExecutionResultEventArgs e)
  {
    // This is the same migration check DispatchJob uses. Once it holds, no schedule scan is
    // started until the condition clears.
    if (FeatureTogglesProvider.IsMigrateToCloudEnabled && scanConfiguration.TsysConfig.Config.MigrateToNetworkDiscovery.HasValue)
    {
      Logger.LogSection(LogSection.EventLogSchedule, LogLevel.Verbose,
        "Skipping user schedule scanning due to migrating to Network Discovery.");
    }
    else
    {
      eventLogScanning.EventLogSchedule();
    }
  }
}
