namespace Cytebex.Platform.ExternalHealthData
{
    /// <summary>
    /// Kinds of external health data
    /// </summary>
    public enum ExternalHealthDataType
    {
    }
}
