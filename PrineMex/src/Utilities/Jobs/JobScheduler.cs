using System;
using System.Collections.Generic;
using System.Threading;
using PrineMex.Logging;

namespace PrineMex.Utilities.Jobs;

/// <summary>
/// Runs each job on a thread of its own until Stop: at once when TriggerOnStartup, else after
/// InitialDelay, then every interval. An exception from a run is logged and the schedule goes on.
/// </summary>
public class JobScheduler
{
  private readonly ManualResetEvent stopping = new(false);
  private readonly List<Thread> threads = [];

  public void Start(JobDefinition job)
  {
    var thread = new Thread(() => Run(job)) { Name = job.Name, IsBackground = true };
    threads.Add(thread);
    thread.Start();
  }

  /// <summary>
  /// Ends every schedule; a run in progress is finished first.
  /// </summary>
  public void Stop()
  {
    stopping.Set();
    threads.ForEach(thread => thread.Join());
  }

  private void Run(JobDefinition job)
  {
    var next = DateTime.UtcNow + (job.TriggerOnStartup ? TimeSpan.Zero : job.InitialDelay);
    while (!stopping.WaitOne(next > DateTime.UtcNow ? next - DateTime.UtcNow : TimeSpan.Zero))
    {
      if (job.ExtentJobs)
      {
        Execute(job);
        next = DateTime.UtcNow + job.Interval;
      }
      else
      {
        ThreadPool.QueueUserWorkItem(_ => Execute(job));
        next += job.Interval;
      }
    }
  }

  private static void Execute(JobDefinition job)
  {
    Logger.LogSection(LogSection.NONE, LogLevel.Trace, $"Running job {job.Name}");
    try
    {
      job.Execute(new JobExecutionResultEventArgs());
    }
    catch (Exception ex)
    {
      Logger.Error($"Error running job {job.Name}:", ex);
    }
  }
}
