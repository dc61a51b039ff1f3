/*
 * Holds the status flags a device advertises in one of two layouts: a one-byte layout with an ERI
 * flag, or a 16-bit layout with EOS, low-battery, urgent-alert and related flags. Each constructor
 * fills only its own layout's properties, and the rest stay false or zero. ToString asks the
 * registered IDevice for its implantable device type each time it runs. It prints the byte layout
 * for NGQ and the 16-bit layout for any other type.
 */
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;

namespace Cytebex.Platform.IMD.Communication;

public class AdvertisedDeviceData
{
    /// <summary>
    /// Set only by the byte constructor, so it is zero when the object is built with the ushort
    /// constructor.
    /// </summary>
    public byte RawByteValue { get; }
    public bool DeviceAtERI { get; }
    public bool PatientNotifierTriggered { get; }
    public bool ProgrammedSinceLastInterrogation { get; }
    public bool RemoteCareAlertTriggered { get; }
    public bool ServiceApp { get; }
    /// <summary>
    /// Set only by the ushort constructor, so it is zero when the object is built with the byte
    /// constructor.
    /// </summary>
    public ushort RawValue { get; }
    public bool DeviceAtEOS { get; }
    public bool LowBattery { get; }
    public bool UrgentAlert { get; }
    public bool AlertTriggeredSinceLastCleared { get; }
    public bool HighConsumptionFailure { get; }

    /// <summary>
    /// Byte layout: RawValue, DeviceAtEOS, LowBattery, UrgentAlert, AlertTriggeredSinceLastCleared
    /// and HighConsumptionFailure keep their defaults.
    /// </summary>
    public AdvertisedDeviceData(byte rawByteValue,
        bool deviceAtERI,
        bool patientNotifierTriggered,
        bool programmedSinceLastInterrogation,
        bool remoteCareAlertTriggered,
        bool serviceApp)
    {
        RawByteValue = rawByteValue;
        DeviceAtERI = deviceAtERI;
        PatientNotifierTriggered = patientNotifierTriggered;
        ProgrammedSinceLastInterrogation = programmedSinceLastInterrogation;
        RemoteCareAlertTriggered = remoteCareAlertTriggered;
        ServiceApp = serviceApp;
    }

    /// <summary>
    /// 16-bit layout: RawByteValue stays zero and DeviceAtERI stays false.
    /// </summary>
    public AdvertisedDeviceData(ushort rawValue,
        bool deviceAtEOS,
        bool lowBattery,
        bool patientNotifierTriggered,
        bool programmedSinceLastInterrogation,
        bool remoteCareAlertTriggered,
        bool serviceApp,
        bool urgentAlert,
        bool alertTriggeredSinceLastCleared,
        bool highConsumptionFailure)
    {
        RawValue = rawValue;
        DeviceAtEOS = deviceAtEOS;
        LowBattery = lowBattery;
        PatientNotifierTriggered = patientNotifierTriggered;
        ProgrammedSinceLastInterrogation = programmedSinceLastInterrogation;
        RemoteCareAlertTriggered = remoteCareAlertTriggered;
        ServiceApp = serviceApp;
        UrgentAlert = urgentAlert;
        AlertTriggeredSinceLastCleared = alertTriggeredSinceLastCleared;
        HighConsumptionFailure = highConsumptionFailure;
    }

    /// <summary>
    /// The layout is picked from the current device type, not from the constructor that was used,
    /// so a mismatch prints default values.
    /// </summary>
    public override string ToString() =>
        ServiceUtil.Get<IDevice>().ImplantableDeviceType == ImplantableDeviceType.NGQ
            ? $"AdvertisedDeviceData[" +
              $"RawByteValue=0x{RawByteValue.AsHexString()}, " +
              $"DeviceAtERI={DeviceAtERI}, " +
              $"PatientNotifierTriggered={PatientNotifierTriggered}, " +
              $"ProgrammedSinceLastInterrogation={ProgrammedSinceLastInterrogation}, " +
              $"RemoteCareAlertTriggered={RemoteCareAlertTriggered}, " +
              $"ServiceApp={ServiceApp}]"
            : $"AdvertisedDeviceData[" +
              $"RawValue=0x{RawValue.AsHexString()}, " +
              $"DeviceAtEOS={DeviceAtEOS}, " +
              $"LowBattery={LowBattery}, " +
              $"PatientNotifierTriggered={PatientNotifierTriggered}, " +
              $"ProgrammedSinceLastInterrogation={ProgrammedSinceLastInterrogation}, " +
              $"RemoteCareAlertTriggered={RemoteCareAlertTriggered}, " +
              $"ServiceApp={ServiceApp}, " +
              $"UrgentAlert={UrgentAlert}, " +
              $"AlertTriggeredSinceLastCleared={AlertTriggeredSinceLastCleared}, " +
              $"HighConsumptionFailure={HighConsumptionFailure}]";
}
