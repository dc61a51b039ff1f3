namespace Cytebex.Platform.Azure
{
    /// <summary>
    /// A template that the notification hub registration carries
    /// </summary>
    public interface IRegistrationTemplate
    {
    }
}
