using System;
using System.Threading.Tasks;

namespace IntunePlugin
{
    /// <summary>
    /// Runs asynchronous work from the synchronous calls of the host.
    /// </summary>
    public static class AsyncExecutor
    {
        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
