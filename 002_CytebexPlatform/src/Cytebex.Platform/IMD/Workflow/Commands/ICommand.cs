namespace Cytebex.Platform.IMD.Workflow.Commands
{
    /// <summary>
    /// A command of a device-interaction script
    /// </summary>
    public interface ICommand
    {
        string Instruction { get; set; }

        /// <summary>Read timeout (ms); 0 for the default</summary>
        int ReadTimeout { get; set; }
    }
}
