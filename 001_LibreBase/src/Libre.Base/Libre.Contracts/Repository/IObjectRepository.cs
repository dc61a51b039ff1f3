/*
 * Contract for registering instances and retrieving one or all of them by type.
 */
namespace Cytebex.Core.Repository;

public interface IObjectRepository
{
    public void Register<T>(T instance) where T : class;

    public T GetInstanceByType<T>() where T : class;

    public List<T> GetInstancesByType<T>() where T : class;
}
