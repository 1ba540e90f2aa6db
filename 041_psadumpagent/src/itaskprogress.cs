/*
 * Progress reporting that logs, starts disposable ITask handles, shows errors, and returns bool
 * from warnings.
 */
namespace psadumpagent
{
    public interface ITaskProgress
    {
        void addLog(string name);

        ITask startTask(string name);

        void showError(string message, string details);

        bool showWarning(string message, string details);
    }
}
