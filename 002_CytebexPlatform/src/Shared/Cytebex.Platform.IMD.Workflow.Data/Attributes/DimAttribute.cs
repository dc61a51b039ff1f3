/*
 * One decoded attribute addressed by object id and attribute id, as DecodeGetResponse builds them;
 * the ids are fixed while Value can be reassigned.
 */
using Cytebex.Core.Extensions;

namespace Cytebex.Platform.IMD.Workflow.Data
{
    public class DimAttribute
    {
        public ushort ObjectId { get; }
        public byte AttributeId { get; }
        public byte[] Value { get; set; }

        public DimAttribute(ushort objectId, byte attributeId, byte[] value = null)
        {
            ObjectId = objectId;
            AttributeId = attributeId;
            Value = value;
        }

        public override string ToString()
        {
            return $"0x{ObjectId.AsHexString()}.{AttributeId} [{Value.AsHexString(" ")}]";
        }
    }
}
