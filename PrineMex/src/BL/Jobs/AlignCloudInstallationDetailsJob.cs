/*
 * Runs a job every hour and also at startup. It reads this server's cloud configuration, and only
 * when the status is Verified or Limited it aligns installation details and then syncs the FQDN if
 * it changed. Errors from those two calls are logged instead of thrown.
 */
using PrineMex.Config;
using PrineMex.Domain.Lec;
using PrineMex.Domain.Lec.Enums;
using PrineMex.LECServiceAgent.Interfaces.IBL;
using PrineMex.Logging;
using PrineMex.Utilities.Jobs;
using System;

namespace PrineMex.BL.Jobs
{
    public class AlignCloudInstallationDetailsJob : JobDefinition
    {
        private readonly ICloudApiManager _cloudApiManager;
        private readonly ICloudSyncStatusManager _cloudSyncStatusManager;
        private readonly ScanConfiguration _scanConfiguration;

        public AlignCloudInstallationDetailsJob(ScanConfiguration scanConfiguration,
            ICloudApiManager cloudApiManager, ICloudSyncStatusManager cloudSyncStatusManager) : base(
            TimeSpan.FromHours(1.0), null, extentJobs: true)
        {
            // Each dependency is checked here, so a null fails at construction rather than during
            // a run.
            _scanConfiguration = scanConfiguration ?? throw new ArgumentNullException(nameof(scanConfiguration));
            _cloudApiManager = cloudApiManager ?? throw new ArgumentNullException(nameof(cloudApiManager));
            _cloudSyncStatusManager = cloudSyncStatusManager ?? throw new ArgumentNullException(nameof(cloudSyncStatusManager));
            // Aligns at startup, then every hour.
            TriggerOnStartup = true;
        }

        public override void Execute(JobExecutionResultEventArgs e)
        {
            // This call sits outside the try, so an exception from it leaves Execute instead of
            // being logged.
            CloudConfiguration cloudConfiguration = _cloudApiManager.GetCloudConfiguration(_scanConfiguration.ThisServer);
            // A null configuration, or any other status, ends the run with nothing logged.
            if (cloudConfiguration != null &&
                (cloudConfiguration.Status == CloudConfigurationStatus.Verified || cloudConfiguration.Status == CloudConfigurationStatus.Limited))
            {
                try
                {
                    _cloudSyncStatusManager.AlignInstallationDetails(cloudConfiguration, null);
                    // This runs only after alignment succeeds, because an exception in
                    // AlignInstallationDetails jumps straight to the catch.
                    _cloudSyncStatusManager.SyncFqdnToCloudIfChangedForSyncServer(cloudConfiguration);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error aligning cloud installation details", ex);
                }
            }
        }
    }
}
