/*
 * Reads the target object id and attribute id out of the raw payload it passes on to StandardCmd,
 * and formats both for display.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Execution;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace Cytebex.Platform.IMD.Workflow.Commands
{
    public class GetBleSessionConfirmationAttributeCmd : StandardCmd
    {
        /// <summary>
        /// A payload longer than two bytes has bytes 0 and 1 decoded by DecodeObjectId and byte 2
        /// taken as the attribute id; otherwise byte 0 is the object id and byte 1 the attribute
        /// id, so the payload needs at least two bytes.
        /// </summary>
        public GetBleSessionConfirmationAttributeCmd(byte requestType, byte[] payload)
            : base(requestType, payload, null, false, true, false, false)
        {
            // For Panther, objectID is a DIM object
            if (payload.Length > 2)
            {
                byte[] objectIdBytes = { payload[0], payload[1] };
                ObjectId = DecodingProtocol.DecodeObjectId(objectIdBytes, 0).ObjectId;
                AttributeId = payload[2];
            }
            else // For BAST-3, objectID is a single byte
            {
                ObjectId = payload[0];
                AttributeId = payload[1];
            }
        }

        public ushort ObjectId { get; }
        public byte AttributeId { get; }

        public override string ToString()
        {
            return $"GetBleSessionConfirmationAttributeCmd" +
                $"[ObjectId=0x{ObjectId.AsHexString()} AttributeId={AttributeId}]";
        }
    }
}
