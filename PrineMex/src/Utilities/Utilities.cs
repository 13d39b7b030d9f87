using System;
using System.Collections.Generic;
using PrineMex.Logging;

namespace PrineMex.Utilities.PrineMexLifetime
{
  /// <summary>
  /// Set once the service begins to stop; jobs check it before they start new work.
  /// </summary>
  public static class PrineMexLifetime
  {
    public static volatile bool IsServiceStopping;
  }
}

namespace PrineMex.Utilities.Strings
{
  public static class MyStrings
  {
    public static string LCase(string value) => value?.ToLowerInvariant();

    public static bool CaseInsensitiveContains(this string value, string part) =>
      value?.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
  }
}

namespace PrineMex.Utilities.Exceptions
{
  public static class ExceptionExtensions
  {
    public static string GetInnermostExceptionMessage(this Exception exception)
    {
      while (exception.InnerException != null)
        exception = exception.InnerException;
      return exception.Message;
    }
  }
}

namespace PrineMex.Utilities.Threading
{
  /// <summary>
  /// Creating one makes sure that an exception escaping any thread is logged before the process ends.
  /// </summary>
  public class ThreadExceptionHandler
  {
    public ThreadExceptionHandler()
    {
      AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
      Logger.Error("Unhandled exception:", e.ExceptionObject as Exception);
  }
}

namespace PrineMex.Utilities.ELinq
{
  public static class DictionaryExtensions
  {
    /// <summary>
    /// Adds every entry of other; a key already present keeps its value unless overwrite is set.
    /// </summary>
    public static void AddRange<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other, bool overwrite)
    {
      foreach (var entry in other)
        if (overwrite || !dictionary.ContainsKey(entry.Key))
          dictionary[entry.Key] = entry.Value;
    }
  }
}

namespace PrineMex.Utilities.Caching
{
  /// <summary>
  /// Data loaded on first use and kept after; GetData() and Config both answer it.
  /// </summary>
  public class CachedData<T>
  {
    private readonly Lazy<T> data;

    public CachedData(Func<T> load)
    {
      data = new Lazy<T>(load);
    }

    public T GetData() => data.Value;

    public T Config => data.Value;
  }

  public class TsysConfig
  {
    public DateTime? MigrateToNetworkDiscovery { get; set; }
  }
}
