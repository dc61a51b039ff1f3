namespace Cytebex.Platform.Background
{
    /// <summary>
    /// Runs work that must finish even when the app goes to the background
    /// </summary>
    public interface IBackground
    {
        void PerformBackgroundSafeTask(Action task, Action expirationHandler = null);
    }
}
