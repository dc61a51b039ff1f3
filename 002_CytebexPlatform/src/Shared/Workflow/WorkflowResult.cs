using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using System;

namespace Cytebex.Platform.IMD.Workflow
{
    /// <summary>
    /// Result of a workflow execution
    /// </summary>
    public class WorkflowResult
    {
        private const int ResponseTypeLength = 1;
        private const int SequenceNumberLength = 1;
        private const int ResponseStatusLength = 1;
        private const int MethodIdLength = 1;

        /// <summary>
        /// Instantiates an instance of a <see cref="WorkflowResult"/>
        /// </summary>
        /// <param name="scriptId">Id of the device interaction script that has been executed.</param>
        /// <param name="workflowResultCode"><see cref="WorkflowResultCode"/></param>
        public WorkflowResult(string scriptId, WorkflowResultCode workflowResultCode, byte[] dimResponse)
        {
            this.ScriptId = scriptId;
            this.WorkflowResultCode = workflowResultCode;
            this.DimResponse = dimResponse;
        }

        /// <summary>
        /// Gets the id of the executed device interaction script
        /// </summary>
        public string ScriptId { get; }

        /// <summary>
        /// Gets the workflow result
        /// </summary>
        public WorkflowResultCode WorkflowResultCode { get; }

        /// <summary>
        /// Gets the raw response from the DIM
        /// </summary>
        public byte[] DimResponse { get; }

        /// <summary>
        /// Gets DIM result of execution.
        /// </summary>
        public byte? DimResult 
        {
            get
            {
                // Only responses whose first byte is 98 are parsed. Any other, empty or null
                // response yields null.
                if (this.DimResponse != null && this.DimResponse.Length > 0 &&
                    this.DimResponse[0] == 98)
                {
                    // Starts past the one-byte response type.
                    int index = 1;
                    try
                    {
                        DimLength dimResponseLength = DecodingProtocol.DecodeLength(this.DimResponse, index);
                        // Skips the variable-length total length plus the one-byte sequence number
                        // and one-byte status.
                        index += dimResponseLength.NumberOfBytesInLength + SequenceNumberLength + ResponseStatusLength;

                        DimLength dimMethodInfoLength = DecodingProtocol.DecodeLength(this.DimResponse, index);
                        index += dimMethodInfoLength.NumberOfBytesInLength;

                        DimObjectId dimObjectId = DecodingProtocol.DecodeObjectId(this.DimResponse, index);
                        // Skips the variable-length object id and the one-byte method id.
                        index += dimObjectId.NumberOfBytesInLength + MethodIdLength;

                        DimLength dimOpResultLength = DecodingProtocol.DecodeLength(this.DimResponse, index);
                        index += dimOpResultLength.NumberOfBytesInLength;

                        // The operation result byte follows its length field directly.
                        return this.DimResponse[index];
                    }
                    catch (System.IndexOutOfRangeException)
                    {
                        // A response too short for this layout is logged and treated as having no
                        // result.
                        Log.Error(LogEnum.P0364, this.DimResponse.AsHexString(" "));
                    }
                }

                return null;
            }
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            return this.WorkflowResultCode.ToString();
        }
    }
}
