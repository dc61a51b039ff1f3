namespace Cytebex.Platform.ExternalHealthData
{
    /// <summary>
    /// Health data of other apps on the phone
    /// </summary>
    public interface IExternalHealthData
    {
        Task<bool> RequestPlatformPermissionsAsync(IEnumerable<ExternalHealthDataType> externalHealthDataTypes);

        IUploadPayload RetrieveHealthData(ExternalHealthDataType externalHealthDataType, DateTimeOffset start, DateTimeOffset end, int maxSamples);

        void DisconnectEHDApp(IEnumerable<ExternalHealthDataType> externalHealthDataTypes);
    }
}
