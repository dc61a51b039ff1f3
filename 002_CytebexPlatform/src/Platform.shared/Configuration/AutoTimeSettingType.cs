namespace Cytebex.Platform
{
    /// <summary>
    /// The phone's automatic date and time setting
    /// </summary>
    public enum AutoTimeSettingType
    {
        Disabled = 0,
        Enabled = 1
    }
}
