using System.Threading.Tasks;
using Cytebex.Shared.MerlinDotNetService;

namespace Cytebex.Shared.InAppUpdateService;
/// <summary>
/// Call Initialize first: FetchAppVersionFromServer fetches through the MerlinDotNet service passed
/// in there. Its bool result reflects the address given, not whether the fetched data was saved,
/// which the overriding class decides.
/// </summary>
public interface IInAppUpdateService
{
    /// <summary>
    /// Initializes the Service
    /// </summary>
    /// <param name="merlinDotNetService">MerlinDotNet backend Service</param>
    void Initialize(IMerlinDotNet merlinDotNetService);

    /// <summary>
    /// Navigates to the platform specific application store to inform the user
    /// about a newer version of ICM app
    /// </summary>
    /// <returns>True if application store was successfully invoked, false otherwise</returns>
    Task<bool> OpenApplicationStoreAsync();

    /// <summary>
    /// Fetches app version info from MerlinDotNet service
    /// </summary>
    /// <param name="appVersionFileUrl">URL to fetch available app version from server</param>
    /// <returns>True if address is not empty, false otherwise</returns>
    /// <remarks>For .NET MAUI Rewrite; this method will only fetch the data from the Network,
    /// the overriding class will decide how to save the data on the device.</remarks>
    Task<bool> FetchAppVersionFromServer(string appVersionFileUrl);
}
