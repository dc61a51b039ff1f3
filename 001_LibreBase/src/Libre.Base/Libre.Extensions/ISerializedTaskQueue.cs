namespace Cytebex.Core.Extensions;

/// <summary>
/// A queue that runs actions one at a time, in order, off the caller's thread
/// </summary>
public interface ISerializedTaskQueue
{
    void Run(Action action);
}
