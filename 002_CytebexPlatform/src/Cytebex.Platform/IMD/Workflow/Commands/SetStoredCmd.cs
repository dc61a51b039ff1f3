/*
 * CreateCommands reads one stored value attribute and wraps it in a single command that names a
 * target object and attribute. The constructor parses
 * 'TargetObjectId_TargetAttributeId_ValueObjectId_ValueAttributeId'; only the value attribute has
 * to be in the repository.
 */
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Commands;

/// <summary>
/// Builds and populates a command payload for the DIM SetRequest
/// </summary>
public class SetStoredCmd : DynamicCmd
{
    private const int TargetObjectIdIndex = 0;
    private const int TargetAttributeIdIndex = 1;
    private const int ValueObjectIdIndex = 2;
    private const int ValueAttributeIdIndex = 3;

    private readonly ushort targetObjectId;
    private readonly ushort valueObjectId;
    private readonly byte targetAttributeId;
    private readonly byte valueAttributeId;

    public SetStoredCmd(byte requestType, string payload)
    {
        RequestType = requestType;

        var segments = payload.Split('_');
        targetObjectId = segments[TargetObjectIdIndex].ToUshort();
        valueObjectId = segments[ValueObjectIdIndex].ToUshort();
        targetAttributeId = segments[TargetAttributeIdIndex].ToByte();
        valueAttributeId = segments[ValueAttributeIdIndex].ToByte();
    }

    public byte RequestType { get; }


    public override void CreateCommands(AttributeRepository attributeRepository)
    {
        // The target is only named in the payload, so just the value attribute must have been read
        // earlier.
        var attribute = attributeRepository.Get(valueObjectId, valueAttributeId);
        if (attribute != null)
        {
            Log.Debug(LogEnum.S0100, attribute);
            List<byte> payload = new List<byte>();
            // Layout: encoded target object id, target attribute id, encoded value length, then
            // the value bytes unchanged.
            payload.AddRange(EncodingProtocol.EncodeObjectId(targetObjectId));
            payload.Add(targetAttributeId);
            payload.AddRange(EncodingProtocol.EncodeLength(attribute.Value.Length));
            payload.AddRange(attribute.Value);

            // One command carrying the request type from the constructor and the assembled bytes.
            Commands = new List<StandardCmd>() { new StandardCmd(RequestType, payload.ToArray()) };
        }
        else
        {
            throw new Exceptions.WorkflowExecutionException(
                $"Cannot create payload, required attribute not read. ValueObjectId=0x{valueObjectId.AsHexString()} ValueAttributeId={valueAttributeId}");
        }
    }
}
