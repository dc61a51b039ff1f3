/*
 * Plain settable store for prebonding log upload settings, implementing ILogUploadData.
 */
namespace Cytebex.Shared.LogUploadService.Data;

public class LogUploadData : ILogUploadData
{
    public string PrebondingLogUrl { get; set; }

    public string PrebondingLogUrlBearerToken { get; set; }

    public string PrebondingLogUrlPinningHash { get; set; }

    /// <summary>
    /// Holds default(DateTimeOffset), the minimum value, until assigned.
    /// </summary>
    public DateTimeOffset LastSuccessfulLogUpload { get; set; }
}
