namespace Cytebex.Core.Event;

/// <summary>
/// Base of the events that carry a value
/// </summary>
public class BaseEvent<T> : BaseEvent
{
    public BaseEvent(T payload)
    {
        Value = payload;
    }

    public T Value { get; }
}
