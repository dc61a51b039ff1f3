/*
 * Wraps a delegate as a messenger recipient that can filter each message and runs the delegate on
 * either the publisher's thread or the MAUI main thread.
 */
using CommunityToolkit.Mvvm.Messaging;

namespace Cytebex.Core.Event;

public class EventRecipient<Event> : IRecipient<Event>
    where Event : class
{
    private readonly Action<Event> action;
    private readonly Predicate<Event> filter;

    private readonly ThreadOption threadOption;

    public EventRecipient(Action<Event> action, ThreadOption threadOption = ThreadOption.PublisherThread,
        Predicate<Event> filter = null)
    {
        this.action = action;
        this.threadOption = threadOption;
        this.filter = filter;
    }

    public void Receive(Event message)
    {
        // A null filter accepts every message, and rejected messages are dropped silently.
        if (filter is null || filter(message))
        {
            if (threadOption == ThreadOption.UIThread)
            {
                // Queued to the main thread, so Receive returns before the action runs.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => { action(message); });
            }
            else
            {
                action(message);
            }
        }
    }
}
