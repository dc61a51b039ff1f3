/*
 * Parses binary response frames built from variable-length lengths, continuation-bit object ids
 * and attribute entries. DecodeLength and DecodeObjectId return each value with the number of
 * bytes it occupied, and DecodeGetResponse and DecodeFailureReason chain them, advancing an index
 * by those counts. A bad message or start index raises DecodingException, while
 * DecodeFailureReason turns any failure into null. EncodingProtocol produces the matching
 * encodings.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;
using Cytebex.Platform.IMD.Workflow.Data;
using Cytebex.Platform.IMD.Workflow.Exceptions;

namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    public static class DecodingProtocol
    {
        /// <summary>
        /// Sizes in bytes of the fixed single-byte frame fields.
        /// </summary>
        public const int AttributeLength = 1;
        public const int RequestTypeLength = 1;
        public const int SequenceNumberLength = 1;
        public const int ResponseTypeLength = 1;

        /// <summary>
        /// A first byte below 0x80 is the length itself, one byte in all. Otherwise its low seven
        /// bits count the length bytes that follow, least significant first, and
        /// NumberOfBytesInLength includes the prefix: 0x82 0x34 0x12 gives 3 bytes and length
        /// 0x1234 (4660).
        /// </summary>
        public static DimLength DecodeLength(byte[] message, int startIndex)
        {
            long length = 0;
            int numBytesInLength = 1;

            // A null message is not an error: the result is length 0 in one byte.
            if (message != null)
            {
                if (startIndex < 0 || message.Length <= startIndex)
                {
                    throw new DecodingException($"Error decoding length, invalid start index: StartIndex={startIndex} Length={message.Length}");
                }

                if ((message[startIndex] & 0x80) == 0x80)
                {
                    numBytesInLength = (message[startIndex] & 0x7F) + 1;

                    startIndex += 1;
                    for (int i = 0; i < numBytesInLength - 1; i++)
                    {
                        uint byteValue = message[startIndex + i] & 0xFFu;
                        long shiftedValue = byteValue << (8 * i);
                        length += shiftedValue;
                    }
                }
                else
                {
                    length = message[startIndex];
                }
            }

            return new DimLength(numBytesInLength, length);
        }

        /// <summary>
        /// Object ids use seven bits per byte, most significant group first, with bit 7 set on
        /// every byte but the last; the byte count returned includes the terminating byte.
        /// </summary>
        public static DimObjectId DecodeObjectId(byte[] message, int startIndex)
        {
            byte[] objectId = null;
            byte[] tempObjectId = null;
            int[] protObjectId = null;
            int numberOfObjectIdBytes = 0;

            if (message == null || message.Length == 0 || startIndex >= message.Length)
            {
                throw new DecodingException($"Error decoding object ID: Message={message} StartIndex={startIndex}");
            }

            while (((message[startIndex + numberOfObjectIdBytes]) & 0x80) == 0x80 && numberOfObjectIdBytes < message.Length)
            {
                numberOfObjectIdBytes++;
            }

            numberOfObjectIdBytes++;

            // With two bytes, the high byte sits in bits 6..1 of the first byte and that byte's
            // bit 0 is bit 7 of the low byte. Example: 0x81 0x48 gives high 0 and low 0x48 + 128 =
            // 0xC8, so id 200.
            if (numberOfObjectIdBytes == 2)
            {
                protObjectId = new int[numberOfObjectIdBytes];
                objectId = new byte[numberOfObjectIdBytes];
                protObjectId[1] = ((message[startIndex] & 0x7F) >> 1);

                if ((message[startIndex] & 0x01) == 1)
                {
                    protObjectId[0] = (message[startIndex + 1] & 0xFF) + 128;
                }
                else
                {
                    protObjectId[0] = message[startIndex + 1] & 0xFF;
                }

                objectId[0] = (byte)protObjectId[0];
                objectId[1] = (byte)protObjectId[1];
            }
            else if (numberOfObjectIdBytes > 1)
            {
                //Decode object id
                tempObjectId = new byte[numberOfObjectIdBytes];
                // With three or more bytes, the bytes are reversed to least significant group
                // first, then each takes its own seven bits shifted down plus the low bits of the
                // next group. Example: 81 80 00 reverses to 00 80 81 and packs to 00 40 00, id
                // 0x4000.
                Array.Copy(message, startIndex, tempObjectId, 0, tempObjectId.Length);
                Array.Reverse(tempObjectId);
                objectId = tempObjectId;

                for (byte count = 0; count < numberOfObjectIdBytes - 1; count++)
                {
                    byte temp1 = (byte)(objectId[count + 1] << (byte)(7 - count));
                    objectId[count] = (byte)(temp1 | (objectId[count] & 0x7F) >> count);
                }

                objectId[numberOfObjectIdBytes - 1] &= 0x7F;
                objectId[numberOfObjectIdBytes - 1] = (byte)(objectId[numberOfObjectIdBytes - 1] >> (numberOfObjectIdBytes - 1));
            }
            else
            {
                objectId = new byte[1];
                objectId[0] = message[startIndex];
            }

            return new DimObjectId(numberOfObjectIdBytes, DecodingProtocol.ConvertToUshort(objectId));
        }

        /// <summary>
        /// Treats the bytes as little-endian, byte i landing at bits 8*i; anything past the second
        /// byte is cut off by the ushort cast.
        /// </summary>
        public static ushort ConvertToUshort(byte[] bytes)
        {
            int ret = 0;
            for (int index = bytes.Length - 1; index >= 0; index--)
            {
                ret |= (bytes[index] & 0xFF) << (8 * index); // as little ending
            }

            return (ushort)ret;
        }

        /// <summary>
        /// A plain cast with no range check; unnamed values are left for AsCommandResult to map to
        /// CommunicationFailure.
        /// </summary>
        public static ResponseStatus DecodeResponseStatus(byte value) => (ResponseStatus)value;

        /// <summary>
        /// Reads an overall length, then entries of object id, one attribute byte, attribute length
        /// and value until the end of the array; the declared length is only checked for being
        /// nonzero. Example: 05 01 02 02 AA BB yields object 1, attribute 2, value AA BB. A null
        /// response gives an empty list.
        /// </summary>
        public static List<DimAttribute> DecodeGetResponse(byte[] response, int startIndex)
        {
            var attributes = new List<DimAttribute>();

            var length = DecodeLength(response, startIndex);
            if (length.Length > 0)
            {
                startIndex += length.NumberOfBytesInLength;

                while (startIndex < response.Length)
                {
                    var objectId = DecodeObjectId(response, startIndex);
                    startIndex += objectId.NumberOfBytesInLength;

                    byte attribute = response[startIndex++];

                    var attributeLength = DecodeLength(response, startIndex);
                    startIndex += attributeLength.NumberOfBytesInLength;

                    byte[] value = new byte[attributeLength.Length];
                    System.Array.Copy(response, startIndex, value, 0, attributeLength.Length);
                    startIndex += (int)attributeLength.Length;

                    attributes.Add(new DimAttribute(objectId.ObjectId, attribute, value));
                }
            }

            return attributes;
        }

        /// <summary>
        /// Each entry of singleEntrySize bytes starts with a 16-bit first id and a 16-bit count in
        /// BitConverter order (low byte first on little-endian machines), expanded to consecutive
        /// ids; later entry bytes and any partial entry are ignored. Example, size 4: 10 00 03 00
        /// yields 16, 17, 18.
        /// </summary>
        public static List<ushort> DecodeObjectIdDefinitionAttribute(byte[] valueBytes, int singleEntrySize)
        {
            int length = valueBytes.Length / singleEntrySize;
            var objectIds = new List<ushort>();
            for (int i = 0; i < length; i++)
            {
                ushort startObjectID = System.BitConverter.ToUInt16(valueBytes, (i) * singleEntrySize);
                ushort numObjects = System.BitConverter.ToUInt16(valueBytes, ((i) * singleEntrySize) + 2);

                ushort currentObjectId = startObjectID;
                for (ushort index = 0; index < numObjects; index++)
                {
                    objectIds.Add((ushort)(currentObjectId + index));
                }
            }

            return objectIds;
        }

        /// <summary>
        /// Reads the first four bytes in BitConverter order; fewer than four throw, and any extra
        /// bytes are ignored.
        /// </summary>
        public static int DecodeRealtimeClockAttribute(byte[] value)
        {
            // Unsigned 32 bit for timestamp
            return System.BitConverter.ToInt32(value, 0);
        }

        /// <summary>
        /// Retreives failure reason if a response was rejected or failed. Returns null if frame can't be parsed.
        /// A rejected command is due to a request/response collision.
        /// </summary>
        /// <param name="responseData">Response data from command result</param>
        /// <param name="responseStartIndex">Response start offset</param>
        public static byte? DecodeFailureReason(byte[] responseData, int responseStartIndex)
        {
            // Only a start index inside the array is parsed; past the end the result is null
            // without logging. Any exception while walking the frame is logged and also yields
            // null.
            if (responseStartIndex < responseData.Length)
                try
                {
                    var lengthInfo = DecodingProtocol.DecodeLength(responseData, responseStartIndex);
                    var objectIdInfo = DecodingProtocol.DecodeObjectId(responseData, responseStartIndex + lengthInfo.NumberOfBytesInLength);
                    var attributeId = responseData[responseStartIndex + lengthInfo.NumberOfBytesInLength + objectIdInfo.NumberOfBytesInLength];
                    var attributeLengthInfo = DecodingProtocol.DecodeLength(responseData, responseStartIndex + lengthInfo.NumberOfBytesInLength + objectIdInfo.NumberOfBytesInLength + 1);
                    // The reason is the first value byte after length, object id, attribute id and
                    // attribute length. Example: 04 05 07 01 2A gives reason 0x2A.
                    var failureReasonIndex = responseStartIndex + lengthInfo.NumberOfBytesInLength + objectIdInfo.NumberOfBytesInLength + 1 + attributeLengthInfo.NumberOfBytesInLength;
                    return responseData[failureReasonIndex];
                }
                catch (Exception exc) { Log.Exception("Error decoding failure reason", exc); }

            return null;
        }
    }

    /// <summary>
    /// A decoded length plus the bytes its encoding took, prefix included, which callers add to
    /// their index.
    /// </summary>
    public class DimLength
    {
        public DimLength(int numberOfBytesInLength, long length)
        {
            NumberOfBytesInLength = numberOfBytesInLength;
            Length = length;
        }

        public int NumberOfBytesInLength { get; }
        public long Length { get; }

        public override string ToString()
        {
            return $"DimLength [NumberOfBytesInLength={NumberOfBytesInLength} Length={Length}]";
        }
    }

    /// <summary>
    /// A decoded object id plus how many bytes its encoding took, used to step past it.
    /// </summary>
    public class DimObjectId
    {
        public DimObjectId(int numberOfBytesInLength, ushort objectId)
        {
            NumberOfBytesInLength = numberOfBytesInLength;
            ObjectId = objectId;
        }

        public int NumberOfBytesInLength { get; }
        public ushort ObjectId { get; }

        public override string ToString()
        {
            return $"DimObjectId [NumberOfBytesInLength={NumberOfBytesInLength} ObjectId=0x{ObjectId.AsHexString()}]";
        }
    }
}
