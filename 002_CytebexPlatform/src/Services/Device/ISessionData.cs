namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    /// <summary>
    /// The header of a session record: the implant, the patient and the session
    /// </summary>
    public interface ISessionData
    {
        string SessionId { get; }
        string SessionStatus { get; }
        string ModelIdentifier { get; }
        string SerialNumber { get; }
        string ModelNumber { get; }
        string ModelName { get; }
        string HardwareRevision { get; }
        string SoftwareVersion { get; set; }
        string SoftwareVersionName { get; }
        string SoftwareSchemaVersion { get; }
        string ManufactureDate { get; }
        string ApplicationMode { get; set; }
        string PatientName { get; }
        string PatientId { get; }
        string ClinicId { get; }
        string UploadPreference { get; }
        string ExtModelName { get; }
        string ExtSerialNumber { get; }
        string FamilyId { get; }
        string BuildRelease { get; }
        string ApplicationVersion { get; }
        string RegionCode { get; }
        string ContentVersion { get; }
        string Mode { get; }
        DateTimeOffset DateTime { get; set; }
        string RealtimeClock { get; set; }
    }
}
