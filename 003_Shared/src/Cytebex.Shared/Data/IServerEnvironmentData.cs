using System;
using Cytebex.Core.Data;

namespace Cytebex.Shared.Data;

/// <summary>
/// Endpoint set exposed as IMerlinDotNet.ServerEnvironment. Every member is a settable string with
/// no validation here, so an endpoint may be null or empty and callers check it before use.
/// </summary>
public interface IServerEnvironmentData
{
    public string Name { get; set; }

    public string Url { get; set; }

    public string Pinning { get; set; }

    public string PublicToken { get; set; }

    public string Validate { get; set; }

    public string ActivationCode { get; set; }

    public string FileUpload { get; set; }

    /// <summary>
    /// Obsolete without the error flag, so remaining uses still compile but with a warning; the
    /// same holds for LegacyFileUpload and LegacyHeartbeat below.
    /// </summary>
    [Obsolete("Required for ICM 1.x to ICM 2.x upgrade only")]
    public string LegacyUrl { get; set; }

    public string Upgrade { get; set; }

    [Obsolete("Required for ICM 1.x to ICM 2.x upgrade only")]
    public string LegacyFileUpload { get; set; }

    [Obsolete("Required for ICM 1.x to ICM 2.x upgrade only")]
    public string LegacyHeartbeat { get; set; }

    public string SecureUrl { get; set; }

    public string SecureUrlPinning { get; set; }

    /// <summary>
    /// LegacyPinning has no Obsolete attribute, so its uses raise no warning, unlike the other
    /// Legacy members.
    /// </summary>
    public string LegacyPinning { get; set; }

    public string PostBondingLogUpload { get; set; }

    public string CertificateRefresh { get; set; }

    public string CertificateRefreshToken { get; set; }
}

public interface ISharedDAO : IPersistentDAO
{
    /// <summary>
    /// The ICM identifier.
    /// </summary>
    public string PatientAppId { get; set; }

    /// <summary>
    /// User's unique Id as given by a back-end system.
    /// </summary>
    public long UserRecordId { get; set; }

    /// <summary>
    /// Flag indicating whether the user has paired their device with the ICM system.
    /// </summary>
    public bool IsPaired { get; set; }

    /// <summary>
    /// Flag indicating whether the user has completed the setup process.
    /// </summary>
    public bool SetupComplete { get; set; }

    /// <summary>
    /// Timestamp of when the ICM application was paired with the Cloud services.
    /// </summary>
    public DateTimeOffset PairingTimestamp { get; set; }

    /// <summary>
    /// Timestamp of when the last check for in-app update alert was displayed successfully.
    /// </summary>
    public DateTimeOffset LastSuccessfulAppVersionChecked { get; set; }
}

/// <summary>
/// Mirrors ISharedDAO, except the last timestamp is LastSuccessfulInAppUpdateAlertDisplayed here
/// and LastSuccessfulAppVersionChecked there, so copying between the two must map that pair by
/// hand.
/// </summary>
public interface ISharedData
{
    /// <summary>
    /// The ICM identifier.
    /// </summary>
    public string PatientAppId { get; set; }

    /// <summary>
    /// User's unique Id as given by a back-end system.
    /// </summary>
    public long UserRecordId { get; set; }

    /// <summary>
    /// Flag indicating whether the user has paired their device with the ICM system.
    /// </summary>
    public bool IsPaired { get; set; }

    /// <summary>
    /// Flag indicating whether the user has completed the setup process.
    /// </summary>
    public bool SetupComplete { get; set; }

    /// <summary>
    /// Timestamp of when the ICM application was paired with the Cloud services.
    /// </summary>
    public DateTimeOffset PairingTimestamp { get; set; }

    /// <summary>
    /// Timestamp of when the last check for in-app update alert was displayed successfully.
    /// </summary>
    public DateTimeOffset LastSuccessfulInAppUpdateAlertDisplayed { get; set; }
}
