using CommunityToolkit.Mvvm.Messaging;

namespace Cytebex.Core.Event;

/// <summary>
/// <see cref="IEvent"/> on a messenger of its own; recipients are held weakly, so subscribers keep them in fields
/// </summary>
public class MessagingEventProvider : IEvent
{
    private readonly IMessenger messenger = new WeakReferenceMessenger();

    public void Publish<Event>(Event e)
        where Event : class
    {
        messenger.Send(e);
    }

    public void Subscribe<Event>(IRecipient<Event> recipient)
        where Event : class
    {
        messenger.Register(recipient);
    }

    public void Unsubscribe<Event>(IRecipient<Event> recipient)
        where Event : class
    {
        messenger.Unregister<Event>(recipient);
    }
}
