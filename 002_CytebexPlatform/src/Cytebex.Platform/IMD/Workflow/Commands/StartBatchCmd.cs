/*
 * Command type with no members of its own beyond those of BaseCmd.
 */
namespace Cytebex.Platform.IMD.Workflow.Commands;

public class StartBatchCmd : BaseCmd
{
}
