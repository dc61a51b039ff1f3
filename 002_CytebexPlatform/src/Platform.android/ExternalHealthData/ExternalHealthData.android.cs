/*
 * Android implementation of IExternalHealthData with no health data source behind it: permission
 * requests complete with false, data retrieval returns null, and disconnecting does nothing.
 */
namespace Cytebex.Platform.ExternalHealthData
{
    public class ExternalHealthData: IExternalHealthData
    {
        public static object SharedInstance { get; set; }


        public Task<bool> RequestPlatformPermissionsAsync(IEnumerable<ExternalHealthDataType> externalHealthDataTypes)
        {
            // Returns an already completed task, so awaiting callers continue at once with false.
            return Task.FromResult(false);
        }

        public IUploadPayload RetrieveHealthData(ExternalHealthDataType externalHealthDataType, DateTimeOffset start, DateTimeOffset end, int maxSamples)
        {
            return null;
        }

        public void DisconnectEHDApp(IEnumerable<ExternalHealthDataType> externalHealthDataTypes)
        {
        }
    }

}
