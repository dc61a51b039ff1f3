namespace Cytebex.Platform.ExternalHealthData
{
    /// <summary>
    /// Health data ready to be uploaded
    /// </summary>
    public interface IUploadPayload
    {
    }
}
