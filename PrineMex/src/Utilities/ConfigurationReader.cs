using System.Configuration;

namespace PrineMex.Utilities;

/// <summary>
/// Reads the service's appSettings from App.config.
/// </summary>
public static class ConfigurationReader
{
  public static string GetSetting(string name) => ConfigurationManager.AppSettings[name];

  /// <summary>
  /// An unset or non-numeric setting reads as 0.
  /// </summary>
  public static int GetIntSetting(string name) => int.TryParse(GetSetting(name), out var value) ? value : 0;
}

public static class Constants
{
  public const string ServiceName = "PrineMex";
}
