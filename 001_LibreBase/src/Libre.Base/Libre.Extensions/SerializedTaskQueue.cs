using Cytebex.Core.Logging;

namespace Cytebex.Core.Extensions;

public class SerializedTaskQueue : ISerializedTaskQueue
{
    private readonly string name;
    private readonly object locker = new();
    private Task last = Task.CompletedTask;

    public SerializedTaskQueue(string name)
    {
        this.name = name;
    }

    public void Run(Action action)
    {
        lock (locker)
        {
            last = last.ContinueWith(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Log.Exception($"{name} action failed", e, nameof(Run));
                }
            }, TaskScheduler.Default);
        }
    }
}
