/*
 * Turns a stored list attribute into one or more commands. The constructor parses the list's
 * object and attribute ids from the payload; CreateCommands must then run with a repository that
 * already holds that attribute, decodes its object ids, encodes them, and splits them into
 * commands of at most 20 ids each, assigned to Commands.
 */
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.IMD.Workflow.Commands;

public class GetObjectsFromAttributeCmd : DynamicCmd
{
    /// <summary>
    /// Upper bound on object ids packed into one command payload.
    /// </summary>
    private const int MaxObjectCount = 20;
    private const int ListObjectIdIndex = 0;
    private const int ListAttributeIdIndex = 1;

    private readonly ushort listObjectId;
    private readonly byte listAttributeId;
    private readonly int singleEntrySize;

    /// <param name="requestType">type of ObjectId assigning request (RcmI_RequestType.EnumerateObjReq or DimI_RequestType.ReadObjReq)</param>
    /// <param name="payload">{ListObjectId_ListAttributeId}</param>
    public GetObjectsFromAttributeCmd(byte requestType, string payload, int singleEntrySize)
    {
        RequestType = requestType;

        // Payload is 'ListObjectId_ListAttributeId'; fewer than two segments throw
        // IndexOutOfRangeException here, and extra segments are ignored.
        var segments = payload.Split('_');
        listObjectId = segments[ListObjectIdIndex].ToUshort();
        listAttributeId = segments[ListAttributeIdIndex].ToByte();

        this.singleEntrySize = singleEntrySize;
    }

    public byte RequestType { get; }

    public override void CreateCommands(AttributeRepository attributeRepository)
    {
        var attribute = attributeRepository.Get(listObjectId, listAttributeId);
        if (attribute != null) 
        {
            Log.Debug(LogEnum.S0092, attribute);
            var decodeObjectIdDefinition = DecodingProtocol.DecodeObjectIdDefinitionAttribute(attribute.Value, singleEntrySize);
            var allEncodedObjectIds = EncodingProtocol.EncodeObjectIds(decodeObjectIdDefinition);

            // Take into account limits of payload length on the device through limiting total object
            // ids per command
            var totalCmdsRequired = (int)Math.Ceiling(allEncodedObjectIds.Count / (MaxObjectCount * 1.0));

            Log.Info(LogEnum.S0093, allEncodedObjectIds.Count, totalCmdsRequired);

            List<StandardCmd> cmds = new List<StandardCmd>();
            
            for (var cmdIndex = 0; cmdIndex < totalCmdsRequired; cmdIndex++)
            {
                List<byte> subsetPayload = new List<byte>();

                // Takes the window [cmdIndex*20, cmdIndex*20+20) clipped to the id count,
                // concatenating each id's encoded bytes in order.
                for (var objectIdIndex = cmdIndex * MaxObjectCount;
                     objectIdIndex < cmdIndex * MaxObjectCount + MaxObjectCount &&
                     objectIdIndex < allEncodedObjectIds.Count;
                     objectIdIndex++)
                {
                    subsetPayload.AddRange(allEncodedObjectIds[objectIdIndex]);
                }

                var payload = subsetPayload.ToArray();
                var cmd = new StandardCmd(RequestType, payload);
                // The instruction is derived only after the payload is set, since the whole
                // command is passed to DeriveInstructionFor.
                cmd.Instruction = DeriveInstructionFor(cmd);
                Log.Debug(LogEnum.S0094, cmd);
                cmds.Add(cmd);
            }

            Commands = cmds;
        }
        else
        {
            // A missing list attribute is fatal; Commands is not assigned on this path.
            throw new Exceptions.WorkflowExecutionException(
                $"Cannot create payload, required attribute not read. ObjectId=0x{listObjectId.AsHexString()} AttributeId={listAttributeId}");
        }   
    }
}
