/*
 * Selects which thread an event recipient runs its action on.
 */
namespace Cytebex.Core.Event;

public enum ThreadOption
{
   PublisherThread,
   UIThread,
}
