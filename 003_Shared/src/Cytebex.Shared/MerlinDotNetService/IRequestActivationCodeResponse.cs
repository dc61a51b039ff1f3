using Cytebex.Shared.MerlinDotNetService.Data;

namespace Cytebex.Shared.MerlinDotNetService;

/// <summary>
/// Referenced the RequestActivationCodeResponse object to bundle individual values here
/// </summary>
public interface IRequestActivationCodeResponse
{
    /// <summary>
    /// A long here, while RequestActivationCodeAsync takes the user record id as a string.
    /// </summary>
    public long UserRecordId { get; set; }
    public Contacts UserContacts { get; set; }
    public ACValidationResponse ValidationResponse { get; set; }
}
