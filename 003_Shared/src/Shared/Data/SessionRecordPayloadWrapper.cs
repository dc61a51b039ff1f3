using Newtonsoft.Json;

namespace Cytebex.Shared.SessionRecordService.Data
{
    public class SessionRecordPayloadWrapper
    {
        [JsonProperty(PropertyName = "content")]
        public SessionRecordPayloadWrapperContent Content => new SessionRecordPayloadWrapperContent();

        [JsonProperty(PropertyName = "encodedContent")]
        public string EncodedContent { get; set; }

        [JsonProperty(PropertyName = "signature")]
        public string Signature { get; set; }

        [JsonProperty(PropertyName = "recordId")]
        public string RecordId { get; set; }

        /// <summary>Checks whether contained record is valid i.e. all fields are set</summary>
        /// <remarks>Does not check EncodedContent length or decryption happen properly</remarks>
        /// <returns>true if this is a valid object</returns>
        public bool IsValid()
        {
            // Content is not checked because it is never null.
            if (string.IsNullOrEmpty(EncodedContent) || string.IsNullOrEmpty(Signature) || string.IsNullOrEmpty(RecordId))
                {
                return false;
            }
            return true;
        }
    }
}
