// Stand-in for the Windows service manager, which this host lacks: a restart logs and ends the
// process with a non-zero exit code, for a supervisor to start it again.
using System;
using PrineMex.Logging;

namespace PrineMex.Utilities;

public static class WindowsService
{
  public static void RestartService(string serviceName)
  {
    Logger.Warn($"Restarting {serviceName}: ending the process for its supervisor to start it again");
    Environment.Exit(3);
  }
}
