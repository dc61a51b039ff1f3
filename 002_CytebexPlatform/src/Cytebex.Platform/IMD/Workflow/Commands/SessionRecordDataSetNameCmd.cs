/*
 * Command holding only a snapshot identifier string, stored as given.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands;

public class SessionRecordDataSetNameCmd : BaseCmd
{
    public SessionRecordDataSetNameCmd(string snapshotIdentifier) 
    {
        SnapshotIdentifier = snapshotIdentifier;
    }

    public string SnapshotIdentifier { get; }
}
