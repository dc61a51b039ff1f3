using System;
using Cytebex.Core.Data;

namespace Cytebex.Shared.LogUploadService.Data;

/// <summary>
/// Members match ILogUploadData one for one. A field added to one must be added to the other and
/// copied across, or it is lost on save or load.
/// </summary>
public interface ILogUploadDAO : IPersistentDAO
{
    public string PrebondingLogUrl { get; set; }

    /// <summary>
    /// Get or set the bearer token for sending log bundles to the azure cloud.
    /// </summary>
    public string PrebondingLogUrlBearerToken { get; set; }
    public string PrebondingLogUrlPinningHash { get; set; }

    /// <summary>
    /// The date time of when it successfully uploaded logs to the server, affects how far to look back in logs to the source for bundling.
    /// </summary>
    public DateTimeOffset LastSuccessfulLogUpload { get; set; }
}

public interface ILogUploadData
{
    public string PrebondingLogUrl { get; set; }

    /// <summary>
    /// Get or set the bearer token for sending log bundles to the azure cloud.
    /// </summary>
    public string PrebondingLogUrlBearerToken { get; set; }
    public string PrebondingLogUrlPinningHash { get; set; }

    /// <summary>
    /// The date time of when it successfully uploaded logs to the server, affects how far to look back in logs to the source for bundling.
    /// </summary>
    public DateTimeOffset LastSuccessfulLogUpload { get; set; }
}
