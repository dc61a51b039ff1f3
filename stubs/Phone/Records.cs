// Stand-in for the app's screens that send what the implant gave and keep the app's credentials fresh, which this
// slice does not hold: the session record of the last interrogation queued and uploaded, the certificate refreshes,
// and the events these publish, shown as the screens would show them.
using System.Globalization;
using Cytebex.Core.Data;
using Cytebex.Core.Event;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD;
using Cytebex.Platform.Security;
using Cytebex.Shared;
using Cytebex.Shared.CertificateRefreshService;
using Cytebex.Shared.CertificateRefreshService.Data;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.SessionRecordService;
using Cytebex.Shared.SessionRecordService.Data;
using Cytebex.Shared.Utilities;

namespace Cytebex.Phone;

public static class Records
{
    /// <summary>The workflow id of an interrogation</summary>
    private const int InterrogationWorkflowId = 1;

    private static readonly List<object> Recipients = new();

    public static void Show(Action<string> show)
    {
        var events = ServiceUtil.Get<IEvent>();
        void On<T>(Action<T> action) where T : class
        {
            var recipient = new EventRecipient<T>(action);
            Recipients.Add(recipient);
            events.Subscribe<T>(recipient);
        }

        On<SessionRecordUploadedEvent>(e => show($"session record uploaded: {e.Value.RecordId} of {e.Value.Timestamp:u}"));
        On<CertificateRefreshStatusChangedEvent>(_ => show("certificate refresh status changed"));
        On<CertificateRefreshBondLostEvent>(e => show($"certificate refresh: bond lost ({e.Value})"));
    }

    /// <summary>
    /// The session record of the last interrogation, queued for upload for the paired patient
    /// </summary>
    public static string Enqueue(string rawDeviceData)
    {
        var recordId = Guid.NewGuid().ToString("N");
        var queued = SessionRecordService.SharedInstance.EnqueueSessionRecord(new SessionRecordUploadRequest
        {
            AzureId = Repository.Get<ICloudDAO>().CloudData.AppConfig?.AzureId,
            RecordId = recordId,
            UploadPayloadLabel = "interrogation",
            PatientAppIdentityRecord = ServiceUtil.Get<ISecurity>().RetrieveCertificate(SharedConstants.AliasPatientAppIdentityRecord),
            SerialNumber = ServiceUtil.Get<IDevice>().SerialNumber,
            SessionRecordContent = rawDeviceData.Utf8Encode(),
            UserRecordId = Repository.Get<ISharedDAO>().UserRecordId,
            WorkflowId = InterrogationWorkflowId,
            SessionRecordTimestamp = DateTimeOffset.UtcNow,
            ReadyToSend = true
        });
        return queued ? $"record {recordId} queued" : "record not queued";
    }

    public static string Upload() =>
        $"upload: {(SessionRecordService.SharedInstance.RetryPendingSessionRecordUploadsAsync().GetAwaiter().GetResult() ? "done" : "not done")}, {Count()}; " +
        $"the server holds {Phone.Server.SessionRecords.Count} session records";

    public static string Count() =>
        $"{SessionRecordService.SharedInstance.GetQueueDepthCount().ToString(CultureInfo.InvariantCulture)} records queued";

    /// <summary>
    /// Refreshes the identity record ("pir") or the bond credential ("key"); the result, the identity certificate's
    /// validity and the IoT hub connection, or the bond credential held
    /// </summary>
    public static string Refresh(string what)
    {
        var result = (what == "key"
            ? CertificateRefreshService.SharedInstance.RefreshPatientAppRelationshipKeyAsync()
            : CertificateRefreshService.SharedInstance.RefreshPatientAppIdentityRecordAsync()).GetAwaiter().GetResult();
        var held = what == "key"
            ? $"bond credential {(Repository.Get<ICertificateRefreshDAO>().CertificateRefreshData.RelationshipRefreshCredential == null ? "none" : "held")}"
            : $"PIR valid until {CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate()?.NotAfter:yyyy-MM-dd}, IoT hub {ServiceUtil.Get<IIoTService>().ConnectionStatus}";
        return $"refresh {what}: successful {result.IsSuccessful}, recoverable {result.IsRecoverable?.ToString() ?? "n/a"}, code {result.CustomErrorCode ?? "none"}; {held}";
    }
}
