namespace Cytebex.Core.Repository;

/// <summary>
/// Service locator: answers from the same registrations as <see cref="Data.Repository"/>
/// </summary>
public static class ServiceUtil
{
    public static T Get<T>() where T : class
    {
        return Data.Repository.Get<T>();
    }
}
