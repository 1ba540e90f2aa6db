/*
 * A disposable task handle whose only member, addLog, takes one string.
 */
using System;


namespace psadumpagent
{
    public interface ITask : IDisposable
    {
        void addLog(string name);
    }
}
