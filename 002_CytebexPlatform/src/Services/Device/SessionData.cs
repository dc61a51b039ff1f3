/*
 * Supplies the header values that RawDeviceDataGenerator writes into a session element; get-only
 * properties are fixed in code, while settable ones without an initializer stay null, giving empty
 * XML elements, until a caller sets them.
 */
using System;
namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    public class SessionData : ISessionData
    {
        /// <summary>
        /// The two family id strings defined here; FamilyId itself has no default.
        /// </summary>
        public const string FamilyIdICM = "ICM";
        public const string FamilyIdICM2 = "ICM2";
        /// <summary>
        /// SessionId, SessionStatus and Mode are expression-bodied and return the same literal on
        /// every read.
        /// </summary>
        public string SessionId => "";

        public string SessionStatus => "LOADABLE";

        public string ModelIdentifier { get; } = "00000dac";

        public string SerialNumber { get; set; }

        public string ModelNumber { get; set; }

        public string ModelName { get; set; }

        public string HardwareRevision { get; set; }

        public string SoftwareVersion { get; set; }

        public string SoftwareVersionName { get; set; } = "266355";

        public string SoftwareSchemaVersion { get; set; } = "00000000";

        public string ManufactureDate { get; } = "5249217-01-06T00:00:00.0";

        public string ApplicationMode { get; set; }

        public string PatientName { get; } = "0dc4a9bd3241ff817cdf2e94c3b93c46a42ec6945a5c7a5e359df4c49830bfe7";

        public string PatientId { get; } = "0dc4a9bd3241ff817cdf2e94c3b93c46a42ec6945a5c7a5e359df4c49830bfe7";

        public string ClinicId { get; } = "";

        public string UploadPreference { get; } = "";

        public string ExtModelName { get; set; } = "";

        public string ExtSerialNumber { get; } = "NA";

        public string FamilyId { get; set; }

        public string BuildRelease { get; set; } = "";

        public string ApplicationVersion { get; set; } = "";

        public string RegionCode { get; } = "US";

        public string ContentVersion { get; set; }

        public string Mode => "Production";

        /// <summary>
        /// Captured once in UTC when the instance is created, so it records construction time
        /// unless a caller overwrites it.
        /// </summary>
        public DateTimeOffset DateTime { get; set; } = DateTimeOffset.UtcNow;

        public string RealtimeClock { get; set; } = "";
    }
}
