/*
 * Kinds of authorization header, including None for requests sent without one.
 */
namespace Cytebex.Shared.MerlinDotNetService.Data;

public enum AuthHeaderType
{
    Private,
    Public,
    RefreshToken,
    LogToken,
    None
}
