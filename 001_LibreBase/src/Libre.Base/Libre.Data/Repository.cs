/*
 * Static facade that forwards registration and lookups to an IObjectRepository supplied through
 * Init.
 */
using Cytebex.Core.Repository;

namespace Cytebex.Core.Data
{
    public static class Repository
    {
        private static IObjectRepository objectRepository;

        /// <summary>
        /// Must run before any other member; until then the field is null and each forwarding call
        /// throws a NullReferenceException.
        /// </summary>
        public static void Init(IObjectRepository objectRepository)
        {
            Repository.objectRepository = objectRepository;
        }
        public static void Register<T>(T instance) where T : class
        {
            objectRepository.Register<T>(instance);
        }

        public static T Get<T>() where T : class
        {
            return objectRepository.GetInstanceByType<T>();
        }

        public static List<T> GetInstances<T>() where T : class
        {
            return objectRepository.GetInstancesByType<T>();
        }
    }
}
