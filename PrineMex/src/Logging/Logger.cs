/*
 * Console logger: every overload ends in LogSection, which drops lines below the minimum level.
 * That level is read once from LogLevel when the type loads, and the enum's order is its severity
 * order.
 */
using System;
using PrineMex.Utilities;

namespace PrineMex.Logging;

public enum LogSection { NONE, SCAN_SNMP, Dispatch, EventLogSchedule }

public enum LogLevel { Trace, Verbose, Informational, Important, Error }

/// <summary>
/// Writes timestamped lines to the console. Lines below the LogLevel setting (Informational when
/// unset) are left out.
/// </summary>
public static class Logger
{
  /// <summary>
  /// An unset or unknown name falls back to Informational.
  /// </summary>
  private static readonly LogLevel MinimumLevel =
    Enum.TryParse(ConfigurationReader.GetSetting("LogLevel"), out LogLevel level) ? level : LogLevel.Informational;

  public static void LogSection(LogSection section, LogLevel level, string message)
  {
    // Example: with the minimum at Informational, Verbose (1) is dropped and Error (4) is written.
    if (level >= MinimumLevel)
      Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-13} {section,-16} {message}");
  }

  public static void LogSection(LogSection section, LogLevel level, Exception exception, string message) =>
    LogSection(section, level, $"{message}: {exception}");

  public static void Warn(string message) => LogSection(Logging.LogSection.NONE, LogLevel.Important, message);

  public static void Error(string message, Exception exception) =>
    LogSection(Logging.LogSection.NONE, LogLevel.Error, $"{message} {exception}");

  /// <summary>
  /// Logs at Verbose, so it is hidden at the default level.
  /// </summary>
  public static void DBG(Exception exception, string message) =>
    LogSection(Logging.LogSection.NONE, LogLevel.Verbose, exception, message);
}
