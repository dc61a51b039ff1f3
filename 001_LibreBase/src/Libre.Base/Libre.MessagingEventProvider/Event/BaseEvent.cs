namespace Cytebex.Core.Event;

/// <summary>
/// Base of the events published through <see cref="IEvent"/>
/// </summary>
public class BaseEvent
{
    public BaseEvent()
    {
    }
}
