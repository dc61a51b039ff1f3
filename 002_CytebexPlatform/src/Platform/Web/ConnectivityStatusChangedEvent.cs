/*
 * Event carrying ConnectivityStatusChangedEventArgs, passed straight to the BaseEvent constructor
 * as its payload.
 */
using Cytebex.Core.Event;
using Cytebex.Platform.Configuration;


namespace Cytebex.Platform.Web
{
  public class ConnectivityStatusChangedEvent : BaseEvent<ConnectivityStatusChangedEventArgs>
  {
    public ConnectivityStatusChangedEvent(ConnectivityStatusChangedEventArgs payload) : base(payload) { }
  }
}
