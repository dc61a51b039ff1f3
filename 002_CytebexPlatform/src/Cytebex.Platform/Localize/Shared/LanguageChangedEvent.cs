using Cytebex.Core.Event;

namespace Cytebex.Platform.Localize
{
    /// <summary>
    /// An event is sent out to all subscribers indicating that the application is changing language
    /// So everyone should adjust the localization.
    /// </summary>
    public class LanguageChangedEvent : BaseEvent
    {
    }
}
