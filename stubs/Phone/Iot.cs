// Stand-in for the app's screens that reach the IoT hub and upload the logs, which this slice does not hold, and for
// the cloud's side of the hub: each command makes the calls into the app (or into the hub stand-in) and returns what came back.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Shared.Data;
using Cytebex.Shared.IoTService;
using Cytebex.Shared.IoTService.Data;
using Cytebex.Shared.IoTService.Messages;
using Cytebex.Shared.LogUploadService;
using Cytebex.Shared.Utilities;
using Microsoft.Azure.Devices.Client.Simulation;
using Newtonsoft.Json.Linq;

namespace Cytebex.Phone;

public static class Iot
{
    private static IIoTService Service => ServiceUtil.Get<IIoTService>();

    private static string AzureId => Repository.Get<ICloudDAO>().CloudData.AppConfig?.AzureId;

    /// <summary>
    /// The activation screen's IoT step: gives the IoT service the azure id of the setup, provisions the phone through
    /// DPS with its identity certificate (the hub stand-in keeps no devices from an earlier run), and connects to the hub
    /// </summary>
    public static string Connect()
    {
        var pir = CredentialRetriever.RetrievePatientAppIdentityRecordX509Certificate();
        var cloudConfig = Repository.Get<ICloudConfigDataDAO>().CloudConfigData;
        Service.AzureId = AzureId;
        if (!Service.ProvisionDeviceAsync(cloudConfig.GlobalEndpoint, pir, cloudConfig.ScopeId,
                Repository.Get<ICloudDAO>().CloudData.AppConfig?.ServerRegion, (int)Phone.Settings["dpsRetryCount"]).GetAwaiter().GetResult())
        {
            return "iot: not provisioned";
        }

        return $"iot: {Service.ConnectAsync(AzureId, pir).GetAwaiter().GetResult()} to {Repository.Get<IIoTDAO>().Url} as {AzureId}";
    }

    public static string Disconnect()
    {
        Service.DisconnectAsync().GetAwaiter().GetResult();
        return $"iot: {Service.ConnectionStatus}";
    }

    /// <summary>
    /// An app-life event of the given type (as the Messages classes name it) queued for the paired patient
    /// </summary>
    public static string Event(string type)
    {
        var eventClass = typeof(AppLifeEvent).Assembly.GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(AppLifeEvent)) && !t.IsAbstract &&
            ((AppLifeEvent)RuntimeHelpers.GetUninitializedObject(t)).Type == type);
        if (eventClass == null)
        {
            return $"event: no app-life event {type}";
        }

        var queued = Service.EnqueueAsync((IAppLifeEvent)Activator.CreateInstance(eventClass), Repository.Get<ISharedDAO>().UserRecordId).GetAwaiter().GetResult();
        return $"event: {type} queued {queued}; {Service.PendingMessageCount} to send, " +
               $"{Repository.Get<IMessageQueueDAO>().GetEnqueuedMessages().Count} waiting for the azure id";
    }

    public static string Send() =>
        $"send: {Service.SendPendingMessagesAsync().GetAwaiter().GetResult()}; {Service.PendingMessageCount} to send";

    /// <summary>
    /// The events the hub received: each one's type, and whether its signature checks with the app's public key that the
    /// server holds for the patient the app is set up for
    /// </summary>
    public static string Hub()
    {
        var appPublicKey = Convert.FromBase64String(Cloud.Patient?.AppPublicKey ?? "");
        var lines = IotHubSimulation.Events.Select((hubEvent, i) =>
        {
            var message = JObject.Parse(hubEvent.Body.Utf8Decode());
            return $"hub: {i + 1}. {hubEvent.DeviceId} {message["content"]?["type"]} signature " +
                   (SignatureChecks(appPublicKey, (string)message["encodedContent"], (string)message["signature"]) ? "checks" : "does not check");
        });
        return string.Join(Environment.NewLine, lines.DefaultIfEmpty("hub: no events"));
    }

    /// <summary>
    /// The cloud sends the patient's phone a cloud-to-device message, with the message property "type" unless the first word is
    /// the body; what the app did with it
    /// </summary>
    public static string CloudToDevice(string[] words)
    {
        var typed = words.Length > 0 && !words[0].StartsWith('{');
        var properties = typed ? new Dictionary<string, string> { ["type"] = words[0] } : null;
        try
        {
            var message = IotHubSimulation.SendCloudToDeviceMessage(AzureId, string.Join(' ', words.Skip(typed ? 1 : 0)).Utf8Encode(), properties);
            message.Settled.Wait(TimeSpan.FromSeconds(10));
            return $"c2d: {message.Outcome}";
        }
        catch (KeyNotFoundException)
        {
            return $"c2d: the hub knows no device {AzureId}";
        }
    }

    /// <summary>
    /// The cloud updates the desired properties of the patient's device twin; the app's cloud data at each value of the update
    /// </summary>
    public static string Twin(string json)
    {
        bool delivered;
        try
        {
            delivered = IotHubSimulation.UpdateDesiredPropertiesAsync(AzureId, json).GetAwaiter().GetResult();
        }
        catch (KeyNotFoundException)
        {
            return $"twin: the hub knows no device {AzureId}";
        }

        var cloudData = JObject.FromObject(Repository.Get<ICloudDAO>().CloudData);
        var values = JObject.Parse(json).Descendants().OfType<JValue>().Select(value => $"{value.Path} = {cloudData.SelectToken(value.Path)}");
        return $"twin: {(delivered ? "applied" : "kept for the next connection")}; app: {string.Join(", ", values)}";
    }

    /// <summary>
    /// The app uploads its logs at once; what the server holds of the last upload
    /// </summary>
    public static string Logs()
    {
        var uploaded = ServiceUtil.Get<ILogUploadService>().UploadAsync(true, UploadType.Automatic).GetAwaiter().GetResult();
        var kept = Phone.Server.Logs.LastOrDefault();
        if (kept == null)
        {
            return $"logs: uploaded {uploaded}; the server holds none";
        }

        using var zip = new ZipArchive(new MemoryStream(kept.Zip));
        var lines = zip.Entries.Sum(entry => new StreamReader(entry.Open()).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        return $"logs: uploaded {uploaded}; the server holds {kept.Kind} {kept.FileName}: {zip.Entries.Count} file(s), {lines} lines; {kept.UserDeviceInfo}";
    }

    /// <summary>
    /// SHA256withECDSA (DER) of the UTF-8 of the content, against the app's raw P-256 public key (04 ‖ X ‖ Y)
    /// </summary>
    private static bool SignatureChecks(byte[] publicKey, string content, string signature)
    {
        if (publicKey.Length != 65 || content == null || signature == null)
        {
            return false;
        }

        using var key = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[1..33], Y = publicKey[33..] }
        });
        return key.VerifyData(content.Utf8Encode(), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
