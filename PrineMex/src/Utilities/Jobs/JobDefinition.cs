using System;

namespace PrineMex.Utilities.Jobs;

public class JobExecutionResultEventArgs : EventArgs
{
}

/// <summary>
/// A job that the JobScheduler runs every interval. With extentJobs the next run is timed from the
/// end of the previous one, so runs never overlap.
/// </summary>
public abstract class JobDefinition
{
  /// <param name="name">What the log calls the job; null names it after its class.</param>
  protected JobDefinition(TimeSpan interval, string name, bool extentJobs)
  {
    Interval = interval;
    Name = name ?? GetType().Name;
    ExtentJobs = extentJobs;
  }

  public TimeSpan Interval { get; }

  public string Name { get; }

  public bool ExtentJobs { get; }

  /// <summary>
  /// Runs the job as soon as it is scheduled; otherwise the first run waits for InitialDelay.
  /// </summary>
  public bool TriggerOnStartup { get; set; }

  public TimeSpan InitialDelay { get; set; }

  public abstract void Execute(JobExecutionResultEventArgs e);
}
