/*
 * Marker command with no data; only its type carries meaning.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands;

public class WorkflowSuccessCmd : BaseCmd
{
}
