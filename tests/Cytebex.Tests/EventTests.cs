using CommunityToolkit.Mvvm.Messaging;
using Cytebex.Core.Event;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD.Communication;

namespace Cytebex.Tests;

public class EventTests
{
    [Fact]
    public void PublishedEventReachesSubscriberUntilUnsubscribed()
    {
        TestApp.Start();
        var events = ServiceUtil.Get<IEvent>();
        var received = new List<bool>();
        IRecipient<BluetoothStateChangedEvent> recipient = new EventRecipient<BluetoothStateChangedEvent>(e => received.Add(e.Value));

        events.Subscribe(recipient);
        events.Publish(new BluetoothStateChangedEvent(true));
        events.Unsubscribe(recipient);
        events.Publish(new BluetoothStateChangedEvent(false));

        Assert.Equal(new[] { true }, received);
    }

    [Fact]
    public void RecipientFilterDropsEventsItRejects()
    {
        TestApp.Start();
        var events = ServiceUtil.Get<IEvent>();
        var received = new List<bool>();
        IRecipient<BluetoothStateChangedEvent> recipient =
            new EventRecipient<BluetoothStateChangedEvent>(e => received.Add(e.Value), filter: e => !e.Value);

        events.Subscribe(recipient);
        events.Publish(new BluetoothStateChangedEvent(true));
        events.Publish(new BluetoothStateChangedEvent(false));

        Assert.Equal(new[] { false }, received);
    }
}
