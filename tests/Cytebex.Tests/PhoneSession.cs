using System.Collections.Concurrent;
using AbtBleCommProxy;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.IMD;

namespace Cytebex.Tests;

/// <summary>
/// The app started as the phone does, with the phone's Bluetooth just turned on (ending an earlier test's
/// session) and an implant of the test's own in range; the Bluetooth events the phone shows
/// </summary>
public sealed class PhoneSession
{
    private readonly BlockingCollection<string> shown = new();

    public PhoneSession(string serial)
    {
        Serial = serial;
        TestApp.Start();
        Bluetooth.Show(shown.Add);
        var sessionRunning = DeviceManager.Instance.State != DeviceManagerState.OFF;
        Bluetooth.Turn(false);
        if (sessionRunning)
        {
            Next("disconnected");
        }

        // The radio and Android's broadcast both end a session; the later of the two must not end the next one
        Thread.Sleep(500);
        while (shown.TryTake(out _))
        {
        }

        Bluetooth.Turn(true);
        Simulation.AddImplant(serial, DeviceType.ICM2);
    }

    public string Serial { get; }

    public IDevice Device => ServiceUtil.Get<IDevice>();

    public IReadOnlyCollection<string> Shown => shown;

    /// <summary>
    /// The next line shown that starts so, skipping others
    /// </summary>
    public string Next(string start)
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

    /// <summary>
    /// Scans for the implant and connects to it, until the app is ready for commands
    /// </summary>
    public PhoneSession Ready()
    {
        Bluetooth.Scan(Serial, "ICM2");
        Next("discovered");
        Bluetooth.Connect();
        Next("ready for commands");
        return this;
    }
}
