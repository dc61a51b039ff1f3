using Cytebex.Core.Extensions;

namespace Cytebex.Platform.IMD.Workflow.Communication
{
    /// <summary>
    /// Represents the result of the channel's read operation
    /// </summary>
    public class ReadResult
    {
        /// <summary>
        /// The array is stored without copying, so later changes by the caller show through Data.
        /// </summary>
        public ReadResult(byte[] data, ReadResultCode readResultCode)
        {
            Data = data;
            ReadResultCode = readResultCode;
        }

        /// <summary>
        /// Returns a byte array of data read on a successful read or on a timeout.  In
        /// the case of asymmetric reads, this may return a subset of the data received.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Returns an enum describing the result of the read operation.
        /// </summary>
        public ReadResultCode ReadResultCode { get; }

        public override string ToString()
        {
            // The null-conditional keeps ToString from throwing when no data was read.
            return $"ReadResult [Code={ReadResultCode} Data={Data?.AsHexString(" ")}]";
        }
    }
}
