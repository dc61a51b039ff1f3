namespace Cytebex.Platform.IMD.Workflow.Execution
{
    /// <summary>
    /// Whether the BLE session is still the one the workflow confirmed
    /// </summary>
    public enum BleSessionConfirmationResult
    {
        Success,
        Failed,
        Error,
        ConnectionInterupted
    }
}
