/*
 * An event carrying a single boolean payload, passed unchanged to the BaseEvent base class.
 */
using Cytebex.Core.Event;

namespace Cytebex.Platform.ExternalHealthData.Shared
{
    public class PlatformPermissionResultEvent : BaseEvent<bool>
    {
        public PlatformPermissionResultEvent(bool payload) : base(payload)
        {
        }
    }
}
