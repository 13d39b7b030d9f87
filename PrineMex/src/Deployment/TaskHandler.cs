/*
 * Starts unstarted tasks while the running count held in the shared scan config is below its
 * maximum, and queues the rest; each finished task frees its slot and starts one queued task, with
 * AddTask and the completion callback sharing one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using PrineMex.BL;


namespace PrineMex.Deployment
{
    public class TaskHandler : ITaskHandler
    {
        private readonly IScanConfig m_ScanConfig;
        private readonly ConcurrentQueue<Task> m_Tasks = new ConcurrentQueue<Task>();
        private readonly object m_Lock = new object();

        public TaskHandler(IScanConfig scanConfig)
        {
            m_ScanConfig = scanConfig ?? throw new ArgumentNullException(nameof(scanConfig));
        }

        public void AddTask(Task task)
        {
            lock (m_Lock)
            {
                // With a maximum of 2 and 2 running, a third task waits in the queue until one
                // finishes.
                if (m_ScanConfig.DeploymentThreads < m_ScanConfig.MaxDeploymentThreads)
                {
                    ThreadInitialize(task);
                }
                else
                {
                    m_Tasks.Enqueue(task);
                }
            }
        }

        private void StartComputingTask()
        {
            // An empty queue leaves the freed slot open for the next AddTask.
            if (m_Tasks.TryDequeue(out var task))
            {
                ThreadInitialize(task);
            }
        }

        private void ThreadInitialize(Task task)
        {
            m_ScanConfig.DeploymentThreads++;
            // The continuation runs however the task ends, so a faulted or cancelled task still
            // frees its slot.
            task.ContinueWith(ThreadCompleted);
            task.Start();
        }

        private void ThreadCompleted(Task task)
        {
            lock (m_Lock)
            {
                m_ScanConfig.DeploymentThreads--;

                // The dequeue and start hold the same lock as AddTask, so the running count stays
                // within MaxDeploymentThreads.
                StartComputingTask();
            }
        }
    }
}
