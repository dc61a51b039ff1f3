/*
 * Exposes the stored log-upload settings as four read-write properties, each passing straight
 * through to the matching field of the base class's NewObject.
 */
using Cytebex.Core.Data;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.LogUploadService.Data;

public class LogUploadDAO : Properties<LogUploadData>, ILogUploadDAO, IPersistentDAO
{
    /// <summary>
    /// Fixed key that the base class uses for this data set.
    /// </summary>
    public override string Key => "LogUploadData";

    public string PrebondingLogUrl { get => this.NewObject.PrebondingLogUrl; set => this.NewObject.PrebondingLogUrl = value; }

    public string PrebondingLogUrlBearerToken { get => this.NewObject.PrebondingLogUrlBearerToken; set => this.NewObject.PrebondingLogUrlBearerToken = value; }

    public string PrebondingLogUrlPinningHash { get => this.NewObject.PrebondingLogUrlPinningHash; set => this.NewObject.PrebondingLogUrlPinningHash = value; }

    public DateTimeOffset LastSuccessfulLogUpload { get => this.NewObject.LastSuccessfulLogUpload; set => this.NewObject.LastSuccessfulLogUpload = value; }
}
