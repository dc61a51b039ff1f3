/*
 * Shared key aliases, sizes, the device type and the remote monitoring interrupted codes.
 */
namespace Cytebex.Shared
{
    public static class SharedConstants
    {
        public const string AliasMerlinDotNetSetupPublicKey = "AliasMerlinDotNetSetupPublicKey";
        public const string AliasMerlinDotNetAuthPublicKey = "AliasMerlinDotNetAuthPublicKey";
        public const string AliasPatientAppIdentityRecord = "AliasPatientAppIdentityRecord";
        public const string AliasAesInternal = "AliasAesInternal";
        public const string AliasAesExternal = "AliasAesExternal";
        public const string AliasAppEcKeyPair = "AliasAppEcKeyPair";
        public const string PIRRefresh_AliasPatientAppIdentityRecord = "PIRRefresh_AliasPatientAppIdentityRecord";

        /// <summary>
        /// Validity period of the relationship key, in years.
        /// </summary>
        public const int RelationshipKeyValidityInYears = 2;
        public const int EncryptionResultKeyIndex = 0;
        public const string LocalizationFolderName = "localization";

        public const string DeviceType = "ICM";

        #region Remote Monitoring Interrupted Code
        /// <summary>
        /// The no-argument GetErrorCodeForRemoteMonitoring returns at most one of these three
        /// codes. When several conditions hold, 2002 for the credential wins over 2003 for the
        /// relationship, which wins over 2001 for the certificate.
        /// </summary>
        public const string RemoteMonitoringInterruptedCodePirCertificate = "2001";
        public const string RemoteMonitoringInterruptedCodePirCredential = "2002";
        public const string RemoteMonitoringInterruptedCodeRelationship = "2003";
        #endregion
    }
}
