/*
 * Keeps a single in-memory T, created on the first read of Data and replaceable by assignment.
 */
namespace Cytebex.Core.Data;

public class InMemoryDAO<T> : IInMemoryDAO where T : class, new()
{
    private volatile T _data;

    public T Data
    {
        get
        {
            if (_data is null)
            {
                lock (this)
                {
                    // Rechecked under the lock so that racing readers create only one instance.
                    if (_data is null)
                    {
                        _data = new T();
                    }
                }
            }

            return _data;
        }
        set
        {
            lock (this)
            {
                _data = value;
            }
        }
    }
}
