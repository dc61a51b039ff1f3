using AbtBleCommProxy;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.IMD.Workflow.Communication;

namespace Cytebex.Platform.IMD
{
    /// <summary>
    /// The paired implant: its identity and bond, and the Bluetooth session with it
    /// </summary>
    public interface IDevice
    {
        string SerialNumber { get; set; }
        string ModelNumber { get; set; }
        string DimVersion { get; set; }
        string BleIdentifier { get; set; }
        string RelationshipKey { get; set; }
        long RelationshipTimestamp { get; set; }
        bool Bonded { get; set; }
        string FwVersion { get; set; }
        ImplantableDeviceType ImplantableDeviceType { get; set; }
        string AuthenticationKey { get; set; }
        DateTimeOffset? LastDiscovered { get; set; }
        bool BluetoothEnabled { get; }
        bool HasBluetoothPermission { get; }
        IChannel Channel { get; }

        void Initialize(ICommunicationStateMachine mockCommunicationStateMachine = null, bool mockDeviceInteractions = false, bool mockDeviceAutoAdvertise = false, bool isVerboseLogging = true);

        void BondLost();

        void StartBluetoothSession(byte[] caPublicKey, SessionAttributes sessionAttributes, AppBluetoothConfig appBluetoothConfig);

        void StartWorkflowSession();

        void SetProxyLoggingVerbose(bool isVerbose);

        void Connect(ConnectionConfiguration connectionConfiguration);

        void Disconnect(DisconnectReason disconnectReason = DisconnectReason.Normal);

        void SaveDeviceInformation();

        void InitializeBluetoothLibraries();
    }
}
