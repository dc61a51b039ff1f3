using System.Globalization;
using Cytebex.Core.Data;
using Cytebex.Core.Extensions;
using Cytebex.Core.Logging;
using Cytebex.Core.Repository;
using Cytebex.Platform.Configuration;
using Cytebex.Platform.File;
using Cytebex.Platform.IMD.Data;
using Cytebex.Platform.Security;
using Cytebex.Shared.Data;
using Cytebex.Shared.LogUploadService.Data;
using Cytebex.Shared.LogUploadService.LogListeners;
using Cytebex.Shared.MerlinDotNet.Json;
using Cytebex.Shared.MerlinDotNetService;
using Newtonsoft.Json;

namespace Cytebex.Shared.LogUploadService;

/// <summary>
/// Uploads the app's pending logs, which the <see cref="RemoteLogListener"/> of the logging pipeline wrote, to Merlin.net:
/// as pre-bonding logs while the phone is not paired, else as post-bonding logs; at most once per blanking period unless immediate.
/// </summary>
public class LogUploadService : ILogUploadService
{
    private readonly SemaphoreSlim uploadSemaphore = new(1, 1);
    private IMerlinDotNet merlinDotNetService;

    /// <inheritdoc />
    public void Initialize(IMerlinDotNet merlinDotNetService)
    {
        this.merlinDotNetService = merlinDotNetService;
    }

    /// <summary>
    /// Zips the oldest pending logs and uploads them with the user device info; deletes the files sent and records the upload.
    /// Unless <paramref name="immediate"/>, nothing is uploaded within the blanking period (minutes) of the last upload.
    /// </summary>
    /// <returns>True if logs were uploaded</returns>
    public async Task<bool> UploadAsync(bool immediate, UploadType uploadType = UploadType.Automatic)
    {
        var logUploadDao = Repository.Get<ILogUploadDAO>();
        var blankingPeriod = Repository.Get<ICloudDAO>().CloudData?.AzureConfig?.LogsConfig?.LogUploadBlankingPeriod ?? 0;
        var logListener = Log.Logging.DefaultLogger.Listeners.OfType<RemoteLogListener>().FirstOrDefault();
        if (logListener == null || this.merlinDotNetService == null)
        {
            Log.Error(LogEnum.C1274, nameof(UploadAsync), logListener != null);
            return false;
        }

        await this.uploadSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!immediate && DateTimeOffset.UtcNow.Subtract(logUploadDao.LastSuccessfulLogUpload).TotalMinutes < blankingPeriod)
            {
                Log.Info(LogEnum.C1273, nameof(UploadAsync), logUploadDao.LastSuccessfulLogUpload, blankingPeriod);
                return false;
            }

            var zippedContent = logListener.CreateZippedContentData();
            var zipInfo = zippedContent.Item1;
            var zippedFiles = zippedContent.Item2;
            if (zipInfo == null)
            {
                Log.Info(LogEnum.C1275, nameof(UploadAsync));
                return false;
            }

            var prebonding = uploadType == UploadType.Prebonding || (uploadType == UploadType.Automatic && !Repository.Get<ISharedDAO>().IsPaired);
            var userDeviceInfo = JsonConvert.SerializeObject(CreateUserDeviceInfo(zipInfo.ZipFileName),
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }).Utf8Encode().Base64Encode();
            var sent = prebonding
                ? await this.merlinDotNetService.SendPreBondingLogsAsync(userDeviceInfo, zipInfo).ConfigureAwait(false)
                : await this.merlinDotNetService.SendPostBondingLogsAsync(userDeviceInfo, zipInfo).ConfigureAwait(false);
            Log.Info(LogEnum.C1276, nameof(UploadAsync), zipInfo.ZipFileName, prebonding ? UploadType.Prebonding : UploadType.Postbonding, sent);
            if (!sent)
            {
                return false;
            }

            var fileSystem = ServiceUtil.Get<IFileSystem>();
            foreach (var file in zippedFiles)
            {
                fileSystem.DeleteFile(file.FullPath);
            }

            logUploadDao.LastSuccessfulLogUpload = DateTimeOffset.UtcNow;
            logUploadDao.Save();
            return true;
        }
        catch (IOException ex)
        {
            Log.Exception("Failed to upload the logs", ex);
            return false;
        }
        finally
        {
            this.uploadSemaphore.Release();
        }
    }

    /// <summary>
    /// The attributes of the upload: who sends the zip, from which app and phone, over which network
    /// </summary>
    private static LogUploadUserDeviceInfoHeaderPayload CreateUserDeviceInfo(string fileName)
    {
        var configuration = ServiceUtil.Get<IConfiguration>();
        var sharedDao = Repository.Get<ISharedDAO>();
        var deviceData = Repository.Get<IDeviceDAO>().DeviceData;
        return new LogUploadUserDeviceInfoHeaderPayload
        {
            AppTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            AzureId = Repository.Get<ICloudDAO>().CloudData?.AppConfig?.AzureId,
            UserRecordId = sharedDao.UserRecordId == 0 ? null : sharedDao.UserRecordId.ToString(CultureInfo.InvariantCulture),
            FileName = fileName,
            AppModel = Repository.Get<IPhoneDAO>().CurrentPhoneData.AppModel,
            AppVersion = configuration.ApplicationVersionString,
            OSName = configuration.MobileDeviceOSName,
            OSVersion = configuration.MobileDeviceOSVersion,
            Connectivity = configuration.GetConnectivityStatus().ToString(),
            PatientAppId = sharedDao.PatientAppId,
            PatientAppPublicKey = ServiceUtil.Get<ISecurity>().EcRawPublicKey(SharedConstants.AliasAppEcKeyPair),
            DeviceSerialNumber = deviceData?.SerialNumber,
            DeviceModelNumber = deviceData?.ModelNumber
        };
    }
}
