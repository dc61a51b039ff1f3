using Cytebex.Core.Extensions;

namespace Cytebex.Platform.Background
{
    /// <summary>
    /// Android implementation: the process keeps running in the background, so the task just runs off the caller's thread
    /// </summary>
    public class Background : IBackground
    {
        public void PerformBackgroundSafeTask(Action task, Action expirationHandler = null)
        {
            task.FireAndForget(null, nameof(PerformBackgroundSafeTask));
        }
    }
}
