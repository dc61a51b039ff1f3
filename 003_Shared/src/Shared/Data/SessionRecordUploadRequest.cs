using System;

namespace Cytebex.Shared.SessionRecordService.Data
{
    /// <summary>Holds parameters necessary to upload a Session Record in the AzureIoTHub Service
    /// to the Merlin.net server while simulating an AzureIoTHub device</summary>
    /// <remarks>Created this class so its easy to pass required Session Record upload parameters</remarks>
    public class SessionRecordUploadRequest
    {
        public string AzureId { get; set; }

        public string RecordId { get; set; }

        public string UploadPayloadLabel { get; set; }

        public string PatientAppIdentityRecord { get; set; }

        public string SerialNumber { get; set; }

        public byte[] SessionRecordContent { get; set; }

        public long UserRecordId { get; set; }

        public int WorkflowId { get; set; }

        public DateTimeOffset SessionRecordTimestamp { get; set; }

        public bool ReadyToSend {get; set; }

        /// <summary>
        /// Checks if all the fields in the SessionRecordUploadRequest are populated or not.
        /// </summary>
        /// <returns><c>true</c>, if the session record upload request valid, <c>false</c> otherwise.</returns>
        public bool IsValid()
        {
            // An unset timestamp (default, which is DateTimeOffset.MinValue) is rejected, and so
            // is an empty byte array. UserRecordId 0 is treated as unset. WorkflowId and
            // ReadyToSend are not checked, so WorkflowId 0 passes.
            if (string.IsNullOrEmpty(AzureId) ||
                string.IsNullOrEmpty(RecordId) ||
                string.IsNullOrEmpty(UploadPayloadLabel) ||
                string.IsNullOrEmpty(PatientAppIdentityRecord) ||
                string.IsNullOrEmpty(SerialNumber) ||
                SessionRecordTimestamp == default(DateTimeOffset) ||
                SessionRecordContent == null || SessionRecordContent.Length == 0 ||
                UserRecordId == 0
                )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="Cytebex.Shared.SessionRecordService.Data.SessionRecordUploadRequest"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="Cytebex.Shared.SessionRecordService.Data.SessionRecordUploadRequest"/>.</returns>
        public override string ToString()
        {
            // Logs only whether PatientAppIdentityRecord and SessionRecordContent are non-null,
            // never their values. The timestamp is logged in Unix seconds, so fractions of a
            // second are dropped.
            return $"AzureId={AzureId} RecordId={RecordId} UploadPayloadLabel={UploadPayloadLabel} SignedIdentityRecord={PatientAppIdentityRecord != null} " +
                $"SerialNumber={SerialNumber} SessionRecordContent={SessionRecordContent!=null} UserRecordId={UserRecordId} WorkflowId={WorkflowId} " +
                $"SessionRecordTimeStamp={SessionRecordTimestamp.ToUnixTimeSeconds()} ReadyToSend={ReadyToSend}";
        }
    }
}
