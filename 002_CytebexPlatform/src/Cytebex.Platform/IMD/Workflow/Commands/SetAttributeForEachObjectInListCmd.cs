/*
 * CreateCommands needs two stored attributes: a list attribute whose decoded object ids are the
 * targets, and a value attribute whose bytes are copied to each. It packs one entry per target
 * into a single command and assigns it to Commands, or an empty list when the list decodes to no
 * ids.
 */
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Commands;

/// <summary>
/// Wraps multiple BatchSetByIndirectionReq and sets, against each object in a list of object ids
/// found in an attribute (an attribute that defines a list), a value from another object
/// in the DIM
/// </summary>
public class SetAttributeForEachObjectInListCmd : DynamicCmd
{
    private const int ListObjectIdIndex = 0;
    private const int ListAttributeIdIndex = 1;
    private const int ValueObjectIdIndex = 2;
    private const int ValueAttributeIdIndex = 3;
    private const int IndexAttributeIdIndex = 4;

    private ushort listObjectId;
    private ushort valueObjectId;
    private byte listAttributeId;
    private byte valueAttributeId;
    private byte indexAttributeId;
    private int singleEntrySize;

    /// <param name="payload">{ListObjectId_ListAttributeId_ValueObjectId_ValueAttributeId_IndexAttributeId}</param>
    public SetAttributeForEachObjectInListCmd(byte requestType, string payload, int singleEntrySize)
    {
        RequestType = requestType;

        // Payload is
        // 'ListObjectId_ListAttributeId_ValueObjectId_ValueAttributeId_IndexAttributeId'; fields
        // are read by index constant, so the assignment order below does not matter, and fewer
        // than five segments throw.
        var segments = payload.Split('_');
        listObjectId = segments[ListObjectIdIndex].ToUshort();
        valueObjectId = segments[ValueObjectIdIndex].ToUshort();
        listAttributeId = segments[ListAttributeIdIndex].ToByte();
        valueAttributeId = segments[ValueAttributeIdIndex].ToByte();
        indexAttributeId = segments[IndexAttributeIdIndex].ToByte();
        this.singleEntrySize = singleEntrySize;
    }

    public byte RequestType { get; }

    public override void CreateCommands(AttributeRepository attributeRepository)
    {
        var attribute = attributeRepository.Get(listObjectId, listAttributeId);
        // Both attributes are fetched before the check so one exception can name both keys when
        // either is absent.
        var valueAttribute = attributeRepository.Get(valueObjectId, valueAttributeId);
        if (attribute != null && valueAttribute != null)
        {
            Log.Debug(LogEnum.S0098, attribute, valueAttribute, indexAttributeId);
            var decodeObjectIdDefinition = DecodingProtocol.DecodeObjectIdDefinitionAttribute(attribute.Value, singleEntrySize);
            // An empty list yields an empty command list, not an exception, so this step sends
            // nothing.
            if (decodeObjectIdDefinition.Count > 0)
            {
                var allEncodedObjectIds = EncodingProtocol.EncodeObjectIds(decodeObjectIdDefinition);
                Log.Debug(LogEnum.S0099, allEncodedObjectIds.Count);
                List<byte> payload = new List<byte>();
                // Each entry is encoded object id, index attribute id, encoded value length, then
                // the value bytes; with 3 targets and a 4-byte value the payload holds three such
                // entries, each repeating the same 4 bytes.
                for (var i = 0; i < allEncodedObjectIds.Count; i++)
                {
                    payload.AddRange(allEncodedObjectIds[i]);
                    payload.Add(indexAttributeId);
                    payload.AddRange(EncodingProtocol.EncodeLength(valueAttribute.Value.Length));
                    payload.AddRange(valueAttribute.Value);
                }

                byte[] bytes = payload.ToArray();
                // All entries go into this one command; no per-command id limit is applied here.
                var cmd = new StandardCmd(RequestType, bytes);
                cmd.Instruction = DeriveInstructionFor(cmd);

                Commands = new List<StandardCmd>() { cmd };
            }
            else
            {
                Commands = new List<StandardCmd>();
            }
        }
        else
        {
            throw new Exceptions.WorkflowExecutionException(
                $"Cannot create payload, one or more required attributes not read: 0x{listObjectId.AsHexString()}_{listAttributeId} 0x{valueObjectId.AsHexString()}_{valueAttributeId}");
        }
    }
}
