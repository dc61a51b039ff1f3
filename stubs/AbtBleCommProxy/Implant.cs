// Stand-in for the device maker's BLE library (AbtBleCommProxy) over a simulated implant: the implant, its identity,
// alert flags, bond and attribute store, kept in a JSON file so that it outlives the phone's run.
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AbtBleCommProxy;

/// <summary>
/// The implant's alert flags; each generation advertises them in its own bits
/// </summary>
[Flags]
internal enum Alerts
{
    PhoneToBePluggedIn = 1,
    MriHighPower = 2,
    BrsActivated = 4,
    EreActivated = 8,
    TqtActivated = 16,
    FreqAdaptOrFreqHist = 32,
    UpTitration = 64,
    AntitachyPacing = 128
}

/// <summary>
/// A simulated implant. Its state lives in CYTEBEX_HOME/implants/&lt;serial&gt;.json (CYTEBEX_HOME defaults to ~/.cytebex).
/// </summary>
internal sealed partial class Implant
{
    private static readonly DateTime ClockEpoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private static readonly (Alerts Alert, ushort Icm1, ushort Icm2)[] AlertBits =
    [
        (Alerts.TqtActivated, 0x01, 0x01), (Alerts.MriHighPower, 0x04, 0x04), (Alerts.UpTitration, 0x08, 0x40),
        (Alerts.BrsActivated, 0x10, 0x20), (Alerts.EreActivated, 0x20, 0x80), (Alerts.PhoneToBePluggedIn, 0x40, 0x10),
        (Alerts.FreqAdaptOrFreqHist, 0, 0x08), (Alerts.AntitachyPacing, 0, 0x200)
    ];

    private readonly string path;
    private readonly Stored stored;

    private Implant(string path, Stored stored)
    {
        this.path = path;
        this.stored = stored;
    }

    /// <summary>What the implant keeps: its identity and alerts, the bond (none: RelationshipKey null), the clock's
    /// offset and the attribute values by "object.attribute" in hex</summary>
    private sealed class Stored
    {
        public string SerialNumber { get; set; }
        public DeviceType Type { get; set; }
        public string Uuid { get; set; }
        public Alerts Alerts { get; set; }
        public string RelationshipKey { get; set; }
        public long ClockOffset { get; set; }
        public SortedDictionary<string, string> Attributes { get; set; } = new();
    }

    internal string SerialNumber => stored.SerialNumber;
    internal DeviceType Type => stored.Type;
    internal string Uuid => stored.Uuid;
    internal string ModelNumber => Type == DeviceType.ICM ? "ICM1-SIM" : "ICM2-SIM";
    internal string FirmwareVersion => string.Join('.', Get(1, 6));
    internal string DimVersion => string.Join('.', Get(1, 8));
    internal ushort AlertStatus => (ushort)AlertBits.Where(b => stored.Alerts.HasFlag(b.Alert)).Sum(b => Type == DeviceType.ICM ? b.Icm1 : b.Icm2);

    /// <summary>The implant with this serial number, as it was left, or a new one</summary>
    internal static Implant Open(string serialNumber, DeviceType type)
    {
        var home = Environment.GetEnvironmentVariable("CYTEBEX_HOME");
        home = string.IsNullOrEmpty(home) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cytebex") : home;
        var path = Path.Combine(home, "implants", serialNumber + ".json");
        var stored = File.Exists(path) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json) : null;

        if (stored?.Type != type)
        {
            stored = new Stored { SerialNumber = serialNumber, Type = type, Uuid = Guid.NewGuid().ToString().ToUpperInvariant(), Alerts = Alerts.BrsActivated };
        }

        var implant = new Implant(path, stored);

        if (stored.Attributes.Count == 0)
        {
            implant.Seed();
        }

        implant.Save();
        return implant;
    }

    internal string Passkey() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    /// <summary>Lets a phone in: with bond credentials it bonds (a new relationship key, given back), else it needs the bond</summary>
    internal CommProxyStatus Admit(ConnectionSetup setup, out byte[] newRelationshipKey)
    {
        newRelationshipKey = null;

        if (setup.BondCredentials != null)
        {
            newRelationshipKey = RandomNumberGenerator.GetBytes(32);
            stored.RelationshipKey = Convert.ToBase64String(newRelationshipKey);
            Save();
            return CommProxyStatus.OK;
        }

        if (stored.RelationshipKey == null)
        {
            return CommProxyStatus.BOND_DATA_STALE;
        }

        if (setup is ConnectionSetupV2 { RelationshipKey: var key } && (key == null || Convert.ToBase64String(key) != stored.RelationshipKey))
        {
            return CommProxyStatus.RELATIONSHIP_KEY_INVALID;
        }

        return CommProxyStatus.OK;
    }

    /// <summary>"serial;model;type;uuid" in UTF-8, signed with HMAC-SHA256 under the relationship key (the last 32 bytes)</summary>
    internal byte[] IdentityRecord()
    {
        var identity = Encoding.UTF8.GetBytes($"{SerialNumber};{ModelNumber};{Type};{Uuid}");
        return [.. identity, .. HMACSHA256.HashData(Convert.FromBase64String(stored.RelationshipKey), identity)];
    }

    private void Seed()
    {
        Put(1, 1, Encoding.ASCII.GetBytes(SerialNumber));
        Put(1, 2, [1]);
        Put(1, 6, [1, 4, 0, 7]);
        Put(1, 8, [2, 1]);
        Put(2, 1, new byte[4]);
        Put(5, 1, new byte[2]);
        Put(0x10, 6, [0]);
        Put(0x20, 1, [0x00, 0x01, 3, 0]);
        Put(777, 1, new byte[7]);

        for (var i = 0; i < 3; i++)
        {
            var summary = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(summary, Clock() - (3 - i) * 86400);
            summary[4] = (byte)(1 + i % 2);
            summary[6] = (byte)(30 * (i + 1));
            Put(256 + i, 1, summary);
            Put(256 + i, 2, ObjectId(512 + i));
            Put(256 + i, 3, new byte[4]);
            Put(512 + i, 1, Enumerable.Range(0, new[] { 40, 120, 600 }[i]).Select(k => (byte)(k * 7 + i)).ToArray());
        }
    }

    private int Clock() => (int)((long)(DateTime.UtcNow - ClockEpoch).TotalSeconds + stored.ClockOffset);

    private byte[] Get(int objectId, int attributeId)
    {
        if (!stored.Attributes.TryGetValue($"{objectId}.{attributeId}", out var hex))
        {
            return null;
        }

        if (objectId == 2 && attributeId == 1)
        {
            var clock = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(clock, Clock());
            return clock;
        }

        return Convert.FromHexString(hex);
    }

    private void Set(int objectId, int attributeId, byte[] value)
    {
        if (objectId == 2 && attributeId == 1 && value.Length == 4)
        {
            stored.ClockOffset += BinaryPrimitives.ReadInt32LittleEndian(value) - Clock();
        }
        else
        {
            Put(objectId, attributeId, value);
        }
    }

    private void Put(int objectId, int attributeId, byte[] value) => stored.Attributes[$"{objectId}.{attributeId}"] = Convert.ToHexString(value);

    private List<int> AttributesOf(int objectId) =>
        stored.Attributes.Keys.Where(k => k.StartsWith($"{objectId}.", StringComparison.Ordinal)).Select(k => int.Parse(k[(k.IndexOf('.') + 1)..], CultureInfo.InvariantCulture)).Order().ToList();

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(stored, Json));
    }
}
