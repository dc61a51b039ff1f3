/*
 * Event with no payload, built through the parameterless BaseEvent constructor.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.Web
{
  public class ServerConnectivityRestoredEvent : BaseEvent
  {
    public ServerConnectivityRestoredEvent()
    {
     
    }
  }
}
