/*
 * Builds the byte forms DecodingProtocol reads back: variable-length lengths, continuation-bit
 * object ids and trimmed little-endian integers. All methods are static and keep no state.
 */
using Cytebex.Core.Logging;
using Cytebex.Core.Extensions;

namespace Cytebex.Platform.IMD.Workflow.Execution.Protocol
{
    public static class EncodingProtocol
    {
        /// <summary>
        /// Lengths 0 to 127 take one byte; larger ones get a prefix of 0x80 plus the count of
        /// following bytes, then the value low byte first from BitConverter. Example: 300 becomes
        /// 82 2C 01. 65535 takes the three-byte branch because that test comes first.
        /// </summary>
        public static byte[] EncodeLength(long length)
        {
            if (length <= 127 && length >= 0)
            {
                return new byte[] { (byte)length };
            }
            // 255 = 0xFF
            else if (length <= 255 && length > 127)
            {
                return new byte[] { 129, (byte)length };
            }
            // 65535 = 0xFFFF
            else if (length <= 65535 && length > 255)
            {
                byte[] encLength = new byte[3];
                byte[] tempLength = System.BitConverter.GetBytes((short)length);
                encLength[0] = 130;
                encLength[1] = tempLength[0];
                encLength[2] = tempLength[1];
                return encLength;
            }
            // 16777215 = 0xFFFFFF
            else if (length <= 16777215 && length >= 65535)
            {
                byte[] encLength = new byte[4];
                byte[] tempLength = System.BitConverter.GetBytes((int)length);
                encLength[0] = 131;
                encLength[1] = tempLength[0];
                encLength[2] = tempLength[1];
                encLength[3] = tempLength[2];
                return encLength;
            }
            // 4294967295 = 0xFFFFFFFF
            else if (length <= 4294967295 && length > 16777215)
            {
                byte[] encLength = new byte[5];
                byte[] tempLength = System.BitConverter.GetBytes((int)length);
                encLength[0] = 132;
                encLength[1] = tempLength[0];
                encLength[2] = tempLength[1];
                encLength[3] = tempLength[2];
                encLength[4] = tempLength[3];
                return encLength;
            }
            // 2WordLength 0xFFFFFFFFFFFFFFFF
            else
            {
                // A negative length or one above 0xFFFFFFFF yields an empty array.
                return new byte[0];
            }
        }

        /// <summary>
        /// Encodes each id in list order, then logs the count and the hex of every encoded id
        /// before returning them.
        /// </summary>
        public static List<byte[]> EncodeObjectIds(List<ushort> objectIds)
        {
            var encodedObjectIds = new List<byte[]>();
            objectIds.ForEach(objectId => encodedObjectIds.Add(EncodeObjectId(objectId)));
            Log.Debug(LogEnum.S0124, args: new object[] { encodedObjectIds.Count,
                string.Join(", ", encodedObjectIds.ConvertAll(encodedObjectId => encodedObjectId.AsHexString(" "))) });
            return encodedObjectIds;
        }

        /// <summary>
        /// Base-128 encoding with the continuation bit on every byte but the last. Example: 200
        /// (0xC8) gives 81 48, and 0x0123 gives 82 23.
        /// </summary>
        public static byte[] EncodeObjectId(ushort value)
        {
            //Handled 0-127 obj ids here
            if (value <= sbyte.MaxValue)
            {
                return new byte[] { (byte)value };
            }

            // Carries bit 7 of the low byte into bit 0 of the first encoded byte, because the
            // second byte keeps only seven bits.
            byte C0 = 0;

            var encodeObject = new List<byte>();
            byte[] tempValue = System.BitConverter.GetBytes(value);

            // Check the most significant bit of tempValue[0]
            if ((tempValue[0] & 0x80) == 0x80) // 10000000 in hex is 128
            {
                C0 = 0x01;
            }

            // Encode most significant byte
            encodeObject.Add((byte)(((tempValue[1] << 1) + C0) | 0x80)); // 10000000 in hex is 128

            // Encode the second byte
            encodeObject.Add((byte)(tempValue[0] & 0x7F)); // 01111111 in hex is 127

            // An object id over 16383 (0x3FFF) takes its two most significant bits in a byte of its own, ahead of the others
            if (value > 0x3FFF)
            {
                // Once bit 7 is forced on, the first byte holds only bits 7 to 13, so this prefix
                // supplies bits 14 and 15: 0x4000 encodes as 81 80 00.
                encodeObject.Insert(0, (byte)((value >> 14) | 0x80));
            }

            return encodeObject.ToArray();
        }

        /// <summary>
        /// Returns the little-endian bytes of value with zero high-order bytes dropped, always at
        /// least one byte: 0x1234 gives 34 12, 0 gives 00, and a negative value keeps all four
        /// bytes.
        /// </summary>
        public static byte[] EncodeIntUvarValue(int value)
        {
            byte[] returnBuffer = null;
            byte[] encoded = System.BitConverter.GetBytes(value);

            for (int i = encoded.Length - 1; i >= 0; i--)
            {
                if (i == 0)
                {
                    returnBuffer = new byte[] { encoded[0] };
                }
                else if (encoded[i] != 0)
                {
                    returnBuffer = new byte[i + 1];
                    System.Array.Copy(encoded, returnBuffer, returnBuffer.Length);
                    break;
                }
            }

            return returnBuffer;
        }
    }
}
