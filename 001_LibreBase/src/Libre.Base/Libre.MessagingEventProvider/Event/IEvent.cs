/*
 * Contract for publishing events by type and subscribing or unsubscribing recipients for them.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Cytebex.Core.Event;

public interface IEvent
{
    void Publish<Event>(Event e)
       where Event : class;
    void Subscribe<Event>(IRecipient<Event> recipient)
       where Event : class;
    void Unsubscribe<Event>(IRecipient<Event> recipient)
       where Event : class;
}
