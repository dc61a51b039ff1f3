using AbtBleCommProxy;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.IMD;
using Cytebex.Platform.IMD.Communication;
using Cytebex.Platform.Security;
using Cytebex.Shared;

namespace Cytebex.Tests;

public class BluetoothTests
{
    [Fact]
    public void SessionGoesFromScanThroughBondingToReadyAndBackToDisconnected()
    {
        var phone = new PhoneSession("5100001");

        Bluetooth.Scan("5100001", "ICM2");
        Assert.Contains("ProgrammedSinceLastInterrogation=True", phone.Next("discovered"));
        Bluetooth.Connect();
        Assert.Matches("^passkey: [0-9]{6}$", phone.Next("passkey"));
        Assert.Equal("secure connected: new bond", phone.Next("secure connected"));
        Assert.Contains("ProgrammedSinceLastInterrogation=True", phone.Next("ready for commands"));
        Assert.True(phone.Device.Bonded);
        Assert.Equal(32, phone.Device.RelationshipKey.Base64Decode().Length);

        phone.Device.Disconnect();
        Assert.Equal("disconnected (Normal)", phone.Next("disconnected"));
    }

    [Fact]
    public void ForgottenImplantIsBondedAnew()
    {
        var phone = new PhoneSession("5100006").Ready();
        Bluetooth.Disconnect();

        Bluetooth.Forget();

        Assert.False(phone.Device.Bonded);
        Bluetooth.Scan("5100006", "ICM2");
        phone.Next("discovered");
        Bluetooth.Connect();
        phone.Next("passkey");
        Assert.Equal("secure connected: new bond", phone.Next("secure connected"));
    }

    [Fact]
    public void DroppedLinkIsReconnected()
    {
        var phone = new PhoneSession("5100002").Ready();

        Assert.True(Simulation.DropLink());

        phone.Next("reconnecting");
        phone.Next("reconnected");
        phone.Next("ready for commands");
    }

    [Fact]
    public void BluetoothOffWhileScanningEndsTheSession()
    {
        var phone = new PhoneSession("5100003");
        Bluetooth.Scan("5199999", "ICM2");

        Bluetooth.Turn(false);

        Assert.Equal("disconnected (BlePoweredOff)", phone.Next("disconnected"));
        Assert.DoesNotContain(phone.Shown, line => line.StartsWith("discovered", StringComparison.Ordinal));
    }

    [Fact]
    public void DisconnectReasonNamesTheCause()
    {
        var phone = new PhoneSession("5100004").Ready();
        var device = phone.Device;
        device.Disconnect();
        phone.Next("disconnected");

        File.Delete(Path.Combine(TestApp.Home, "implants", "5100004.json"));
        Simulation.AddImplant("5100004", DeviceType.ICM2);
        phone.Next("discovered");
        Bluetooth.Connect();
        Assert.Equal("disconnected (StaleBond)", phone.Next("disconnected"));

        Simulation.AddImplant("5100005", DeviceType.ICM2);
        device.BondLost();
        Bluetooth.Scan("5100005", "ICM2");
        phone.Next("discovered");
        var security = ServiceUtil.Get<ISecurity>();
        var identity = security.EcRawPublicKey(SharedConstants.AliasAppEcKeyPair).Base64Decode();
        device.Connect(new ConnectionConfiguration(1, 0, identity, null, identity, security.EcPrivateKey(SharedConstants.AliasAppEcKeyPair)));
        phone.Next("ready for commands");
        Assert.Equal("disconnected (Interrupted)", phone.Next("disconnected"));
    }
}
