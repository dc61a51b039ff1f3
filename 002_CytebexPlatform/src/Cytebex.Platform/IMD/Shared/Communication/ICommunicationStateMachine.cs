using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;

namespace Cytebex.Platform.IMD.Communication;

/// <summary>
/// Runs the Bluetooth session with the implant: discovery, connection, reconnection and disconnection
/// </summary>
public interface ICommunicationStateMachine
{
    IChannel Channel { get; }

    PerformanceData PerformanceData { get; }

    bool InService { get; }

    bool IsDeviceEntryAvailable { get; }

    void StartSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig);

    void StartWorkflowSession();

    void ConnectToDevice(ConnectionConfiguration connectionConfiguration);

    void Disconnect(DisconnectReason disconnectReason);

    void RequestBluetoothSessionRestart();

    /// <summary>
    /// Starts the state machine in its initial state
    /// </summary>
    void Execute(object data = null);
}
