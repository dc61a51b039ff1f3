using Cytebex.Shared.MerlinDotNetService;
using System.Threading.Tasks;

namespace Cytebex.Shared.LogUploadService;

/// <summary>
/// Automatic is the UploadAsync default. Values follow declaration order from 0, so inserting a
/// member shifts the later ones.
/// </summary>
public enum UploadType
{
    Automatic,
    Prebonding,
    Postbonding,
}


/// <summary>
/// Call Initialize first. Prebonding and Postbonding uploads pair with SendPreBondingLogsAsync and
/// SendPostBondingLogsAsync on IMerlinDotNet.
/// </summary>
public interface ILogUploadService
{
    /// <summary>
    /// Initializes the Service
    /// </summary>
    /// <param name="merlinDotNetService">MerlinDotNet backend Service</param>
    void Initialize(IMerlinDotNet merlinDotNetService);

    /// <summary>
    /// Starts a timer for when to send out the logs
    /// </summary>
    /// <param name="immediate">Flag to indicate whether the logs should be uploaded immediately or at the end of the log interval. Default value of this flag is false</param>
    /// <returns>True if logs uploaded successfully, false otherwise</returns>
    Task<bool> UploadAsync(bool immediate, UploadType uploadType = UploadType.Automatic);
}
