/*
 * Immutable command with request type, payload bytes and failure-handling flags fixed at
 * construction; by default it aborts the last command on failure, isn't segmentable and has a read
 * timeout of 0. Payload keeps the caller's array reference, so later changes to that array show
 * through.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands;

public class StandardCmd : BaseCmd
{
    public StandardCmd(byte requestType, byte[] payload, string? headerLabel = null, bool allowUndefined = false,
        bool abortLastCmdOnFailure = true, bool segmentableCommand = false,
        bool shouldCheckLastCmdOnFailure = false, int readTimeout = 0)
    {
        RequestType = requestType;
        Payload = payload;
        HeaderLabel = headerLabel;
        AllowUndefined = allowUndefined;
        AbortLastCmdOnFailure = abortLastCmdOnFailure;
        SegmentableCommand = segmentableCommand;
        ShouldCheckLastCmdOnFailure = shouldCheckLastCmdOnFailure;
        ReadTimeout = readTimeout;
    }

    public byte RequestType { get; }

    public byte[] Payload { get; }

    public string? HeaderLabel { get; }

    public bool AllowUndefined { get; }

    public bool AbortLastCmdOnFailure { get; }

    public bool SegmentableCommand { get; }

    public bool ShouldCheckLastCmdOnFailure { get; }
}
