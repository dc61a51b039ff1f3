/*
 * Abstracts the clock, exposing the local and UTC current time as DateTimeOffset.
 */
namespace Cytebex.Core.TimeProvider;

public interface ITimeProvider
{
    DateTimeOffset Now { get; }

    DateTimeOffset UtcNow { get; }
}
