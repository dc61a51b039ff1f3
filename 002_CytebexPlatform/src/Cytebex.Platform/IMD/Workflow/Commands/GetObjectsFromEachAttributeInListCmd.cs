/*
 * Builds one command per object named in a stored list attribute. CreateCommands reads the list
 * attribute, decodes its object ids, then for each id fetches that object's index attribute from
 * the repository and turns its value, with one extra byte, into a segmentable command. Every index
 * attribute must already be in the repository, or the whole call throws.
 */
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Commands;

public class GetObjectsFromEachAttributeInListCmd : DynamicCmd
{
    private const int ListObjectIdIndex = 0;
    private const int ListAttributeIdIndex = 1;
    private const int IndexAttributeIdIndex = 2;

    private readonly ushort listObjectId;
    private readonly byte listAttributeId;
    private readonly byte indexAttributeId;
    private readonly int singleEntrySize;

    /// <param name="requestType">type of ObjectId assigning request (RcmI_RequestType.EnumerateObjReq or DimI_RequestType.ReadObjReq)</param>
    /// <param name="payload">{ListObjectId_ListAttributeId_IndexAttributeId}</param>
    public GetObjectsFromEachAttributeInListCmd(byte requestType, string payload, int singleEntrySize)
    {
        RequestType = requestType;

        // Payload is 'ListObjectId_ListAttributeId_IndexAttributeId'; fewer than three segments
        // throw IndexOutOfRangeException.
        var segments = payload.Split('_');
        listObjectId = segments[ListObjectIdIndex].ToUshort();
        listAttributeId = segments[ListAttributeIdIndex].ToByte();
        indexAttributeId = segments[IndexAttributeIdIndex].ToByte();
        this.singleEntrySize = singleEntrySize;
    }

    public byte RequestType { get; }

    public override void CreateCommands(AttributeRepository attributeRepository)
    {
        var attribute = attributeRepository.Get(listObjectId, listAttributeId);
        if (attribute != null) 
        {
            Log.Debug(LogEnum.S0095, attribute, indexAttributeId);

            var decodeObjectIdDefinition = DecodingProtocol.DecodeObjectIdDefinitionAttribute(attribute.Value, singleEntrySize);
            Log.Debug(LogEnum.S0096, decodeObjectIdDefinition.Count);

            List<StandardCmd> cmds = new List<StandardCmd>();
            
            // Commands keep the decoded list order; if any object's index attribute is missing,
            // the exception leaves Commands unassigned, so no partial list is published.
            foreach (var objectId in decodeObjectIdDefinition)
            {
                var att = attributeRepository.Get(objectId, indexAttributeId);
                if (att == null)
                {
                    throw new Exceptions.WorkflowExecutionException(
                        $"Cannot create payload, required attribute not read. ObjectId=0x{objectId.AsHexString()} AttributeId={indexAttributeId}");
                }

                StandardCmd cmd = GenerateStandardCmd(att);
                Log.Debug(LogEnum.S0094, cmd);
                cmds.Add(cmd);
            }

            Commands = cmds;
        }
        else
        {
            throw new Exceptions.WorkflowExecutionException(
                $"Cannot create payload, required attribute not read. ListObjectId=0x{listObjectId.AsHexString()} ListAttributeId={listAttributeId}");
        }   
    }

    /// <summary>
    /// Copies the index attribute value into an array one byte longer and writes 0x01 at position
    /// 2; for a two-byte value {0x12, 0x34} the payload becomes {0x12, 0x34, 0x01}.
    /// </summary>
    private StandardCmd GenerateStandardCmd(DimAttribute attribute)
    {
        var indexAttribute = attribute.Value;
        var payload = new byte[indexAttribute.Length + 1];
        Array.Copy(indexAttribute, payload, indexAttribute.Length);
        payload[2] = 0x01;

        // Marked segmentable, unlike the commands built by the other list commands here.
        var cmd = new StandardCmd(RequestType, payload, segmentableCommand: true);
        cmd.Instruction = DeriveInstructionFor(cmd);
        return cmd;
    }
}
