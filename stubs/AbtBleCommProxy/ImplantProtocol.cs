// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: how the implant answers the
// app's request frames from its attribute store.
using System.Buffers.Binary;
using System.Security.Cryptography;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;

namespace AbtBleCommProxy;

/// <summary>
/// Requests: T L(m) S L(p) payload, the abort 65 02 S Sabort; replies: R L(m) S status body (R = T, 63 for the abort).
/// 60 reads [O(id) attr]*, 61 reads whole objects [O(id)]*, 62 sets [O(id) attr L(v) v]*, 64 executes like a set: Pending
/// at once, the result later. A request whose S is not the expected one gets OutOfSequence with the expected S.
/// A reply longer than <see cref="MaxFrame"/> is cut there (its header keeps the full length); reads then start at the
/// segmentation offset (0x10,6), in 4-byte words.
/// </summary>
internal sealed partial class Implant
{
    private const int MaxFrame = 256;
    private const int ExecutionTime = 500;
    private byte expectedSequence;
    private Execution execution;

    private sealed class Execution(byte sequence)
    {
        public byte Sequence { get; } = sequence;
    }

    /// <summary>A new connection (not a reconnection): the sequence starts at 0, the BLE session gets a new id (5,1)</summary>
    internal void StartSession()
    {
        expectedSequence = 0;
        execution = null;
        Put(5, 1, RandomNumberGenerator.GetBytes(2));
        Save();
    }

    /// <summary>The reply to a request frame; an execution's result comes through later(delay, result)</summary>
    internal byte[] Answer(byte[] request, Action<int, Func<byte[]>> later)
    {
        var type = request.Length > 0 ? request[0] : (byte)0;
        var replyType = type == 0x65 ? (byte)0x63 : type;
        byte sequence = 0;

        try
        {
            var index = 1;
            var length = Length(request, ref index);

            if (index + length != request.Length)
            {
                return Frame(replyType, sequence, ResponseStatus.Malformed);
            }

            sequence = request[index++];

            if (sequence != expectedSequence)
            {
                return Frame(replyType, expectedSequence, ResponseStatus.OutOfSequence);
            }

            expectedSequence = (byte)((sequence + 1) % 128);

            if (type == 0x65)
            {
                return Frame(replyType, sequence, Abort(request[index]));
            }

            if (execution != null)
            {
                return Frame(type, sequence, ResponseStatus.FailedCommandCollision);
            }

            var payloadLength = Length(request, ref index);

            if (index + payloadLength != request.Length)
            {
                return Frame(type, sequence, ResponseStatus.Malformed);
            }

            return type switch
            {
                0x60 or 0x61 => Read(type, sequence, request, index),
                0x62 or 0x64 => Set(type, sequence, request, index, later),
                _ => Frame(type, sequence, ResponseStatus.Rejected)
            };
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException)
        {
            return Frame(replyType, sequence, ResponseStatus.Malformed);
        }
    }

    private byte[] Read(byte type, byte sequence, byte[] request, int index)
    {
        var wholeObjects = type == 0x61;
        var offset = wholeObjects ? 0 : Get(0x10, 6).Select((b, i) => b << (8 * i)).Sum() * 4;
        var body = new List<byte>();

        while (index < request.Length)
        {
            var objectId = ObjectId(request, ref index);
            var attributeIds = wholeObjects ? AttributesOf(objectId) : [request[index++]];

            if (attributeIds.Count == 0)
            {
                return Failed(type, sequence, objectId, 0, 1);
            }

            foreach (var attributeId in attributeIds)
            {
                var value = Get(objectId, attributeId);

                if (value == null)
                {
                    return Failed(type, sequence, objectId, attributeId, AttributesOf(objectId).Count == 0 ? (byte)1 : (byte)2);
                }

                value = value[Math.Min(offset, value.Length)..];
                body.AddRange([.. ObjectId(objectId), (byte)attributeId, .. Length(value.Length), .. value]);
            }
        }

        var reply = Frame(type, sequence, ResponseStatus.Completed, [.. Length(body.Count), .. body]);
        return reply.Length > MaxFrame ? reply[..MaxFrame] : reply;
    }

    private byte[] Set(byte type, byte sequence, byte[] request, int index, Action<int, Func<byte[]>> later)
    {
        var values = new List<(int ObjectId, int AttributeId, byte[] Value)>();

        while (index < request.Length)
        {
            var objectId = ObjectId(request, ref index);
            int attributeId = request[index++];
            var length = (int)Length(request, ref index);

            if (Get(objectId, attributeId) == null)
            {
                return Failed(type, sequence, objectId, attributeId, AttributesOf(objectId).Count == 0 ? (byte)1 : (byte)2);
            }

            values.Add((objectId, attributeId, request[index..(index + length)]));
            index += length;
        }

        var body = values.SelectMany(v => (byte[])[.. ObjectId(v.ObjectId), (byte)v.AttributeId, 1, 0]).ToArray();
        var result = Frame(type, sequence, ResponseStatus.Completed, [.. Length(body.Length), .. body]);

        if (type == 0x62)
        {
            Store(values);
            return result;
        }

        var started = execution = new Execution(sequence);
        LastExecuted(ResponseStatus.Pending, sequence);
        later(ExecutionTime, () =>
        {
            if (execution != started)
            {
                return null;
            }

            execution = null;
            Store(values);
            LastExecuted(ResponseStatus.Completed, sequence);
            return result;
        });
        return Frame(type, sequence, ResponseStatus.Pending);
    }

    private ResponseStatus Abort(byte sequenceToAbort)
    {
        if (execution == null || execution.Sequence != sequenceToAbort)
        {
            return ResponseStatus.FailedNoCommandOngoing;
        }

        execution = null;
        LastExecuted(ResponseStatus.Aborted, sequenceToAbort);
        return ResponseStatus.Aborted;
    }

    private void Store(List<(int ObjectId, int AttributeId, byte[] Value)> values)
    {
        values.ForEach(v => Set(v.ObjectId, v.AttributeId, v.Value));
        Save();
    }

    /// <summary>(777,1): the clock when it ran (int32 LE), its status, its sequence number, its result code</summary>
    private void LastExecuted(ResponseStatus status, byte sequence)
    {
        var value = new byte[7];
        BinaryPrimitives.WriteInt32LittleEndian(value, Clock());
        value[4] = (byte)status;
        value[5] = sequence;
        Put(777, 1, value);
        Save();
    }

    private static byte[] Frame(byte type, byte sequence, ResponseStatus status, byte[] body = null) =>
        [type, .. Length(2 + (body?.Length ?? 0)), sequence, (byte)status, .. body ?? []];

    private static byte[] Failed(byte type, byte sequence, int objectId, int attributeId, byte reason)
    {
        byte[] body = [.. ObjectId(objectId), (byte)attributeId, 1, reason];
        return Frame(type, sequence, ResponseStatus.Failed, [.. Length(body.Length), .. body]);
    }

    /// <summary>L(n): one byte below 128, else 0x80|k and k bytes little-endian</summary>
    private static byte[] Length(long length)
    {
        if (length < 128)
        {
            return [(byte)length];
        }

        var bytes = BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0).Reverse().ToArray();
        return [(byte)(0x80 | bytes.Length), .. bytes];
    }

    private static long Length(byte[] frame, ref int index)
    {
        var first = frame[index++];

        if (first < 0x80)
        {
            return first;
        }

        long length = 0;

        for (var i = 0; i < (first & 0x7F); i++)
        {
            length |= (long)frame[index++] << (8 * i);
        }

        return length;
    }

    /// <summary>O(id): one byte below 128, else 0x80|id>>7, id&amp;0x7F</summary>
    private static byte[] ObjectId(int objectId) => objectId < 128 ? [(byte)objectId] : [(byte)(0x80 | objectId >> 7), (byte)(objectId & 0x7F)];

    private static int ObjectId(byte[] frame, ref int index)
    {
        int objectId = 0;
        byte next;

        do
        {
            next = frame[index++];
            objectId = objectId << 7 | next & 0x7F;
        }
        while ((next & 0x80) != 0);

        return objectId;
    }
}
