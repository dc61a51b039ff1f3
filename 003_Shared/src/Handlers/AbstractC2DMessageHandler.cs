using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Cytebex.Shared.IoTService.Handlers
{
    /// <summary>
    /// Base class for <see cref="IC2DMessageHandler"/>s.
    /// </summary>
    public abstract class AbstractC2DMessageHandler : IC2DMessageHandler
    {
        /// <inheritdoc />
        public abstract string Type { get; } // unique per message handler to determine which actions needs to be taken.

        /// <inheritdoc />
        public abstract Task HandleC2DMessage(JToken message);

        /// <summary>
        /// Retrieve this microobject's signature validation certificate in PEM form.
        /// Microobjects are expected  to handle caching this data internally, and never
        /// return null in normal situations (like if the mode is S3 and the files are
        /// never downloaded).
        /// </summary>
        /// <returns>This message handler's assigned signature validation certificate in PEM form.</returns>
        protected abstract string RetrieveSignatureValidationCertificatePEM();

        /// <summary>
        /// Validate the signature attached to the message body.
        /// </summary>
        protected static bool ValidateSignature(string certificatePem, string encodedContent, string encodedSignature)
        {
            // Only a FormatException is caught and turned into false. Any other exception from
            // decoding or verifying reaches the caller.
            try
            {
                // A null input stays null through the null-conditional calls and is then rejected,
                // with its own log entry, by the byte overload.
                var content = encodedContent?.Base64Decode();
                var signature = encodedSignature?.Base64Decode();

                return ValidateSignature(certificatePem, content, signature);
            }
            catch (FormatException ex)
            {
                // The same code is logged when verification returns false, so it alone does not
                // tell a malformed input from a signature that fails to verify.
                Log.Verify(LogEnum.C0660, nameof(ValidateSignature));
                Log.Exception("Failed to validate signature", ex, nameof(ValidateSignature));
            }

            return false;
        }

        /// <summary>
        /// Verifies the inbound message signature using the  <see cref="SignatureAlgorithm.SHA256withRSA"/> algorithm.
        /// </summary>
        /// <param name="certificatePem">the public certificate used to verify</param>
        /// <param name="content">the RAW http post message content</param>
        /// <param name="signature">the message's attached signature in Base64-infinity</param>
        /// <returns>true if valid</returns>
        private static bool ValidateSignature(string certificatePem, byte[] content, byte[] signature)
        {
            // Checks run certificate, content, signature in that order, so only the first missing
            // input is logged. Empty byte arrays are not rejected here.
            if (string.IsNullOrEmpty(certificatePem))
            {
                Log.Verify(LogEnum.P0389, nameof(ValidateSignature));
                return false;
            }

            if (content == null)
            {
                Log.Verify(LogEnum.P0390, nameof(ValidateSignature));
                return false;
            }

            if (signature == null)
            {
                Log.Verify(LogEnum.P0391, nameof(ValidateSignature));
                return false;
            }

            // Resolved on every call, so ISecurity must be registered before any message is
            // validated.
            var security = ServiceUtil.Get<ISecurity>();

            Log.Info(LogEnum.C0658, args: new object[] { content?.Base64Encode(), signature?.Base64Encode() });

            var result = security.VerifySignature(certificatePem, content, signature);
            if (!result)
            {
                // A false result is logged but not thrown; callers must check the return value.
                Log.Verify(LogEnum.C0660, nameof(ValidateSignature));
            }

            return result;
        }
    }
}
