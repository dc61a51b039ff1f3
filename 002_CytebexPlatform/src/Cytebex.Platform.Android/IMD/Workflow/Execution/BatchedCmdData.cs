/*
 * Gathers byte arrays into one buffer in the order they are added; Payload returns a fresh copy of
 * all bytes, and RequestType stays null until assigned.
 */
using System.Collections.Generic;

namespace Cytebex.Platform.IMD.Workflow.Execution
{
    public class BatchedCmdData
    {
        private List<byte> batchedCommandPayload = new List<byte>();

        public void AddToPayload(byte[] payload)
        {
            batchedCommandPayload.AddRange(payload);
        }

        public byte[] Payload
        {
            get
            {
                return batchedCommandPayload.ToArray();
            }
        }

        public byte? RequestType { get; set; }
    }
}
