/*
 * Event carrying a single string payload, passed unchanged to BaseEvent.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.IMD.Communication;

public class PasskeyEvent : BaseEvent<string>
{
    public PasskeyEvent(string payload) : base(payload)
    {
    }
}
