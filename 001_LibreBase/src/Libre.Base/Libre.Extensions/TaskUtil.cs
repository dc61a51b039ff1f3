using Cytebex.Core.Logging;

namespace Cytebex.Core.Extensions;

public static class TaskUtil
{
    /// <summary>
    /// Runs the action on the thread pool without waiting; an exception is logged and handed to <paramref name="onException"/>
    /// </summary>
    public static void FireAndForget(this Action action, Action<Exception> onException = null, string TaskDescriptor = null)
    {
        Task.Run(() =>
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log.Exception($"Task {TaskDescriptor} failed", e, nameof(FireAndForget));
                onException?.Invoke(e);
            }
        });
    }
}
