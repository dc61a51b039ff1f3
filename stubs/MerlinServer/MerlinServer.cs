// Stand-in for the Merlin.net API, the CDN and the content server: the public face that the phone stand-in and the
// tests use to start the server in-process on 127.0.0.1, set up patients and app versions, and read what it keeps.
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Stubs.Merlin;

/// <summary>
/// The Merlin.net API, the CDN and the content server, served over HTTPS on 127.0.0.1.
/// </summary>
/// <remarks>
/// The server makes its keys when it is created, unless the folder it is given holds what an earlier server kept: a CA (signs the app's certificate requests; the IoT stand-in's DPS
/// trusts it), an EC P-256 key whose certificate the app keeps as "AliasMerlinDotNetAuthPublicKey" (the app encrypts
/// for it; it signs the CDN document) and a self-signed TLS certificate for 127.0.0.1 (pinned by <see cref="TlsPin"/>).
/// The tokens it hands out in the global configuration (public token, certificate refresh token) are made at creation
/// too; the tokens below are those the app's settings carry. Given a folder, it keeps its keys, tokens and patients in
/// <see cref="StateFileName"/> there, written after each call and taken up by the next server given that folder; what it
/// received (session records, logs) it keeps in memory only.
/// </remarks>
public sealed class MerlinServer
{
    /// <summary>The bearer token of the azure data endpoint (the app's settings: CDNService.SetBearerTokens).</summary>
    public const string AzureDataBearerToken = "cytebex-azuredata-token";

    /// <summary>The bearer token of the pre-bonding log endpoint, for the URL fragment "127.0.0.1".</summary>
    public const string PrebondingLogBearerToken = "cytebex-prebonding-log-token";

    /// <summary>The DPS scope id (the app's settings: CDNService.SetScopeId; also in the CDN document).</summary>
    public const string ScopeId = "0ne00CYTEBEX";

    /// <summary>The file in the creator's folder that holds what the server keeps across its restarts.</summary>
    public const string StateFileName = "merlinserver.json";

    internal readonly ServerKeys Keys;
    internal readonly object Lock = new();
    internal readonly Dictionary<string, PatientRecord> Patients = new(StringComparer.OrdinalIgnoreCase);
    internal readonly List<KeptSessionRecord> KeptSessionRecords = new();
    internal readonly List<KeptLog> KeptLogs = new();
    internal List<AppVersion> Versions = new();
    internal readonly string PublicToken;
    internal readonly string CertificateRefreshToken;
    private readonly string statePath;
    private Host host;

    /// <summary>A server that keeps what it holds in <paramref name="stateFolder"/> (null: nowhere), taking up what that
    /// folder holds from an earlier server.</summary>
    public MerlinServer(string stateFolder = null)
    {
        statePath = stateFolder == null ? null : Path.Combine(stateFolder, StateFileName);
        var state = statePath != null && File.Exists(statePath) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(statePath)) : null;
        Keys = new ServerKeys(state?.Ca, state?.Auth);
        PublicToken = state?.PublicToken ?? Guid.NewGuid().ToString("N");
        CertificateRefreshToken = state?.CertificateRefreshToken ?? Guid.NewGuid().ToString("N");
        foreach (var patient in state?.Patients ?? new List<PatientRecord>())
        {
            Patients[patient.SerialNumber] = patient;
        }
    }

    /// <summary>The port it serves on while started, else 0.</summary>
    public int Port { get; private set; }

    /// <summary>https://127.0.0.1:port</summary>
    public string BaseUrl => $"https://127.0.0.1:{Port}";

    /// <summary>The CA that issues the app's identity certificates (public part only).</summary>
    public X509Certificate2 CaCertificate => X509CertificateLoader.LoadCertificate(Keys.Ca.RawData);

    /// <summary>The certificate (PEM) of the server's EC key: what the app stores as "AliasMerlinDotNetAuthPublicKey",
    /// and the key that signs the CDN document.</summary>
    public string ServerCertificatePem => Keys.Auth.ExportCertificatePem();

    /// <summary>The self-signed TLS certificate it serves with (public part only).</summary>
    public X509Certificate2 TlsCertificate => X509CertificateLoader.LoadCertificate(Keys.Tls.RawData);

    /// <summary>Base64 SHA-256 of the TLS certificate's SubjectPublicKeyInfo, as Web.cs computes pins.</summary>
    public string TlsPin => Keys.TlsPin;

    /// <summary>How many days the identity certificates it issues are valid.</summary>
    public int CertificateValidityDays { get; set; } = 365;

    /// <summary>Starts serving on 127.0.0.1:port.</summary>
    public void Start(int port)
    {
        Port = port;
        host = new Host(this);
        host.Start(port);
    }

    /// <summary>Stops serving; what it keeps stays for the next start.</summary>
    public void Stop()
    {
        host?.Stop();
        host = null;
        Port = 0;
    }

    /// <summary>Writes what it keeps to its folder, if it was given one.</summary>
    internal void Save()
    {
        if (statePath == null)
        {
            return;
        }

        string json;
        lock (Lock)
        {
            json = JsonConvert.SerializeObject(new State(Keys.Ca.Export(X509ContentType.Pfx), Keys.Auth.Export(X509ContentType.Pfx),
                PublicToken, CertificateRefreshToken, Patients.Values.ToList()), Formatting.Indented);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(statePath));
        File.WriteAllText(statePath, json);
    }

    /// <summary>Sets up a patient, or replaces the one with the same serial number.</summary>
    public PatientRecord AddPatient(string serialNumber, DateTime dateOfBirth, long userRecordId, string azureId,
        string email = "patient@example.com", string phoneNumber = "+15550100")
    {
        var patient = new PatientRecord
        {
            SerialNumber = serialNumber,
            DateOfBirth = dateOfBirth.Date,
            UserRecordId = userRecordId,
            AzureId = azureId,
            Email = email,
            PhoneNumber = phoneNumber
        };
        lock (Lock)
        {
            Patients[serialNumber] = patient;
        }

        Save();
        return patient;
    }

    /// <summary>The patient with this serial number, or null.</summary>
    public PatientRecord FindPatient(string serialNumber)
    {
        lock (Lock)
        {
            return Patients.GetValueOrDefault(serialNumber);
        }
    }

    /// <summary>The patient with this azure id, or null.</summary>
    public PatientRecord FindPatientByAzureId(string azureId)
    {
        lock (Lock)
        {
            return Patients.Values.FirstOrDefault(patient => patient.AzureId == azureId);
        }
    }

    /// <summary>The session records uploaded, decrypted, in the order they came.</summary>
    public IReadOnlyList<KeptSessionRecord> SessionRecords
    {
        get { lock (Lock) { return KeptSessionRecords.ToList(); } }
    }

    /// <summary>The log zips uploaded, in the order they came.</summary>
    public IReadOnlyList<KeptLog> Logs
    {
        get { lock (Lock) { return KeptLogs.ToList(); } }
    }

    /// <summary>The app versions that the app-version file lists.</summary>
    public IReadOnlyList<AppVersion> AppVersions
    {
        get { lock (Lock) { return Versions.ToList(); } }
        set { lock (Lock) { Versions = value?.ToList() ?? new List<AppVersion>(); } }
    }

    /// <summary>What the server keeps across its restarts: its CA and auth keys (PKCS#12), its tokens and its patients.</summary>
    private sealed record State(byte[] Ca, byte[] Auth, string PublicToken, string CertificateRefreshToken, List<PatientRecord> Patients);
}

/// <summary>
/// A patient as Merlin.net knows them: set up by the caller, completed by the app's calls.
/// </summary>
public sealed class PatientRecord
{
    public string SerialNumber { get; init; }
    public DateTime DateOfBirth { get; init; }
    public long UserRecordId { get; init; }
    public string AzureId { get; init; }
    public string Email { get; init; }
    public string PhoneNumber { get; init; }

    /// <summary>False: the patient's registration is withdrawn; the calls for them answer 500 App304.</summary>
    public bool Enrolled { get; set; } = true;

    /// <summary>The identifier in the patient's identity records.</summary>
    public string PatientAppIdentityRecordIdentifier => AzureId + "/pir";

    /// <summary>The identifier in the patient's bond credential records.</summary>
    public string BondCredentialIdentifier => AzureId + "/bond";

    /// <summary>The app's raw EC public key ("AliasAppEcKeyPair", base64) given at validation.</summary>
    [JsonProperty]
    public string AppPublicKey { get; internal set; }

    /// <summary>The last identity certificate issued to the app (PEM).</summary>
    [JsonProperty]
    public string PirCertificatePem { get; internal set; }

    [JsonProperty]
    public string PushNotificationToken { get; internal set; }
}

/// <summary>A decrypted session record with the azure id and record id it came with.</summary>
public sealed record KeptSessionRecord(string AzureId, string RecordId, byte[] Content);

/// <summary>An uploaded log zip: Kind "prebonding" or "postbonding"; UserDeviceInfo the decoded header (JSON).</summary>
public sealed record KeptLog(string Kind, string FileName, string UserDeviceInfo, byte[] Zip);

/// <summary>One entry of the app-version file: Os "Android" or "iOS".</summary>
public sealed record AppVersion(string Os, string Id, string Version, string MinimumOSVersion);
