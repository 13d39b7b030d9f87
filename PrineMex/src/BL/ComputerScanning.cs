/*
 * Scans one queued asset over SNMP: it marks the scan as running, builds a v2c or v3 provider from
 * the settings, asks for sysName and sysDescr in one Get, and upserts the answer into tblAssets
 * with the database clock as Lastseen. Errors are only logged. The finally block disposes the
 * provider and deletes the progress entry on every path, including the early return when nothing
 * answers.
 */
using System;
using Mono.Data.Sqlite;
using PrineMex.Domain;
using PrineMex.Domain.Scanning;
using PrineMex.IBL;
using PrineMex.Interfaces;
using PrineMex.Logging;
using PrineMex.SnmpScanning;
using PrineMex.Threading;
using PrineMex.Utilities;
using SnmpSharpNet;

namespace PrineMex.BL;

/// <summary>
/// The body of every computer scanning thread: asks the asset's IP over SNMP and saves what it
/// answered to the assets table. SNMPv3 is used when the SnmpV3User setting is set, else v2c with
/// SnmpCommunity.
/// </summary>
public class ComputerScanning : IComputerScanning
{
  /// <summary>
  /// Standard MIB-II scalars sysDescr.0 and sysName.0.
  /// </summary>
  private static readonly Oid SysDescr = new("1.3.6.1.2.1.1.1.0");
  private static readonly Oid SysName = new("1.3.6.1.2.1.1.5.0");

  private readonly IDateTimeService dateTimeService;
  private readonly IScanProgressManager scanProgressManager;

  public ComputerScanning(IDateTimeService dateTimeService, IScanProgressManager scanProgressManager)
  {
    this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
    this.scanProgressManager = scanProgressManager ?? throw new ArgumentNullException(nameof(scanProgressManager));
  }

  public void ScanOneComputer(ThreadInfo info)
  {
    var asset = info.ScanningAsset;
    // An unset or non-numeric SnmpTimeout reads as 0 and is passed on unchanged.
    var timeout = ConfigurationReader.GetIntSetting("SnmpTimeout");
    var user = ConfigurationReader.GetSetting("SnmpV3User");
    // Declared outside the try so that finally can dispose it; it stays null if building the
    // provider throws.
    SnmpProvider provider = null;
    try
    {
      scanProgressManager.UpdateScan(asset.AssetUnique, asset.ScanReference, ScanProgressType.Scanning);
      // An unset or empty SnmpV3User selects v2c. A missing or unknown authentication or privacy
      // name makes Enum.Parse throw, which lands in the catch.
      provider = string.IsNullOrEmpty(user)
        ? new SnmpV1V2Provider(SnmpVersion.Ver2, asset.IpAddress, ConfigurationReader.GetSetting("SnmpCommunity"), timeout)
        : new SnmpV3Provider(asset.IpAddress, user, ConfigurationReader.GetSetting("SnmpV3AuthPassword"),
          ConfigurationReader.GetSetting("SnmpV3PrivacyPassword"), string.Empty, timeout,
          (AuthenticationDigests) Enum.Parse(typeof(AuthenticationDigests), ConfigurationReader.GetSetting("SnmpV3Authentication")),
          (PrivacyProtocols) Enum.Parse(typeof(PrivacyProtocols), ConfigurationReader.GetSetting("SnmpV3Privacy")));
      // An invalid provider yields null, which is then handled like a device that did not answer.
      var answer = provider.Valid ? provider.Get(new Pdu(PduType.Get) { VbList = { new Vb(SysName), new Vb(SysDescr) } }) : null;
      // Only sysName is required; a missing sysDescr still saves the row.
      if (answer == null || !answer.TryGetValue(SysName, out var name) || name == null)
      {
        Logger.LogSection(LogSection.SCAN_SNMP, LogLevel.Informational, $"No SNMP answer from {asset.IpAddress} for {asset.AssetUnique}");
        return;
      }
      Logger.LogSection(LogSection.SCAN_SNMP, LogLevel.Informational, $"SNMP answer from {asset.IpAddress}: {name}");
      using var connection = Database.Open();
      // Upsert: a new AssetUnique inserts a row, and an existing one has its name, IP, description
      // and Lastseen replaced by the incoming values.
      using var command = new SqliteCommand(
        "INSERT INTO tblAssets (AssetUnique, AssetName, IPAddress, Description, Lastseen) VALUES (@unique, @name, @ip, @description, @lastseen) " +
        "ON CONFLICT (AssetUnique) DO UPDATE SET AssetName = excluded.AssetName, IPAddress = excluded.IPAddress, " +
        "Description = excluded.Description, Lastseen = excluded.Lastseen", connection);
      command.Parameters.AddWithValue("@unique", asset.AssetUnique);
      command.Parameters.AddWithValue("@name", name.ToString());
      command.Parameters.AddWithValue("@ip", asset.IpAddress);
      command.Parameters.AddWithValue("@description", answer.TryGetValue(SysDescr, out var description) ? description?.ToString() : null);
      // Opens a second connection to read the database's clock. The text form matches what
      // SQLite's datetime produces.
      command.Parameters.AddWithValue("@lastseen", dateTimeService.GetDatabaseDateTime().ToString("yyyy-MM-dd HH:mm:ss"));
      command.ExecuteNonQuery();
    }
    catch (Exception ex)
    {
      Logger.Error($"Error scanning {asset.AssetUnique}:", ex);
    }
    finally
    {
      (provider as IDisposable)?.Dispose();
      scanProgressManager.DeleteScan(asset.AssetUnique, asset.ScanReference);
    }
  }
}
