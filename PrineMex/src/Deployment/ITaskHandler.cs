using System.Threading.Tasks;

namespace PrineMex.Deployment;

/// <summary>
/// Runs deployment tasks, at most MaxDeploymentThreads at once; the rest wait their turn.
/// </summary>
public interface ITaskHandler
{
  void AddTask(Task task);
}
