using System.Collections.Concurrent;

namespace Cytebex.Core.Repository;

/// <summary>
/// In-memory <see cref="IObjectRepository"/>: instances are kept under the type they are registered as
/// </summary>
public class ObjectRepository : IObjectRepository
{
    private readonly ConcurrentDictionary<Type, List<object>> instances = new();

    public void Register<T>(T instance) where T : class
    {
        var list = instances.GetOrAdd(typeof(T), _ => new List<object>());
        lock (list)
        {
            list.Add(instance);
        }
    }

    /// <summary>
    /// The instance last registered as <typeparamref name="T"/>, or null
    /// </summary>
    public T GetInstanceByType<T>() where T : class
    {
        if (!instances.TryGetValue(typeof(T), out var list))
        {
            return null;
        }

        lock (list)
        {
            return list.Count == 0 ? null : (T)list[list.Count - 1];
        }
    }

    public List<T> GetInstancesByType<T>() where T : class
    {
        if (!instances.TryGetValue(typeof(T), out var list))
        {
            return new List<T>();
        }

        lock (list)
        {
            return list.Cast<T>().ToList();
        }
    }
}
