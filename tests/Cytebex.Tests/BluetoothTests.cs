using System.Collections.Concurrent;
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
    private readonly BlockingCollection<string> shown = new();

    /// <summary>
    /// Starts the app with the phone's Bluetooth just turned on (ending an earlier test's session) and an implant
    /// of its own in range
    /// </summary>
    private IDevice Start(string serial)
    {
        TestApp.Start();
        Bluetooth.Show(shown.Add);
        var sessionRunning = DeviceManager.Instance.State != DeviceManagerState.OFF;
        Bluetooth.Turn(false);
        if (sessionRunning)
        {
            Next("disconnected");
        }

        Bluetooth.Turn(true);
        Simulation.AddImplant(serial, DeviceType.ICM2);
        return ServiceUtil.Get<IDevice>();
    }

    /// <summary>
    /// The next line shown that starts so, skipping others
    /// </summary>
    private string Next(string start)
    {
        while (shown.TryTake(out var line, TimeSpan.FromSeconds(15)))
        {
            if (line.StartsWith(start, StringComparison.Ordinal))
            {
                return line;
            }
        }

        throw new TimeoutException($"Nothing shown starting with '{start}'");
    }

    private void Ready(string serial)
    {
        Bluetooth.Scan(serial, "ICM2");
        Next("discovered");
        Bluetooth.Connect();
        Next("ready for commands");
    }

    [Fact]
    public void SessionGoesFromScanThroughBondingToReadyAndBackToDisconnected()
    {
        var device = Start("5100001");

        Bluetooth.Scan("5100001", "ICM2");
        Assert.Contains("ProgrammedSinceLastInterrogation=True", Next("discovered"));
        Bluetooth.Connect();
        Assert.Matches("^passkey: [0-9]{6}$", Next("passkey"));
        Assert.Equal("secure connected: new bond", Next("secure connected"));
        Assert.Contains("ProgrammedSinceLastInterrogation=True", Next("ready for commands"));
        Assert.True(device.Bonded);
        Assert.Equal(32, device.RelationshipKey.Base64Decode().Length);

        device.Disconnect();
        Assert.Equal("disconnected (Normal)", Next("disconnected"));
    }

    [Fact]
    public void DroppedLinkIsReconnected()
    {
        Start("5100002");
        Ready("5100002");

        Assert.True(Simulation.DropLink());

        Next("reconnecting");
        Next("reconnected");
        Next("ready for commands");
    }

    [Fact]
    public void BluetoothOffWhileScanningEndsTheSession()
    {
        Start("5100003");
        Bluetooth.Scan("5199999", "ICM2");

        Bluetooth.Turn(false);

        Assert.Equal("disconnected (BlePoweredOff)", Next("disconnected"));
        Assert.DoesNotContain(shown, line => line.StartsWith("discovered", StringComparison.Ordinal));
    }

    [Fact]
    public void DisconnectReasonNamesTheCause()
    {
        var device = Start("5100004");
        Ready("5100004");
        device.Disconnect();
        Next("disconnected");

        File.Delete(Path.Combine(TestApp.Home, "implants", "5100004.json"));
        Simulation.AddImplant("5100004", DeviceType.ICM2);
        Next("discovered");
        Bluetooth.Connect();
        Assert.Equal("disconnected (StaleBond)", Next("disconnected"));

        Simulation.AddImplant("5100005", DeviceType.ICM2);
        device.BondLost();
        Bluetooth.Scan("5100005", "ICM2");
        Next("discovered");
        var security = ServiceUtil.Get<ISecurity>();
        var identity = security.EcRawPublicKey(SharedConstants.AliasAppEcKeyPair).Base64Decode();
        device.Connect(new ConnectionConfiguration(1, 0, identity, null, identity, security.EcPrivateKey(SharedConstants.AliasAppEcKeyPair)));
        Next("ready for commands");
        Assert.Equal("disconnected (Interrupted)", Next("disconnected"));
    }
}
