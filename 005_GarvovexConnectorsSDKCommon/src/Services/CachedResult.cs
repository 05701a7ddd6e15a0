/*
 * Wraps a cache lookup so that a hit holding null or a default value can be told apart from a
 * miss; NONE is the shared miss result.
 */
namespace Garvovex.Connectors.SDK.Common.Services
{
    public class CachedResult<T>
    {
        public static readonly CachedResult<T> NONE = new CachedResult<T>();

        private CachedResult()
        {
            WasFound = false;
        }

        public CachedResult(T result)
        {
            WasFound = true;
            Result = result;
        }

        public bool WasFound { get; private set; }

        public T Result { get; private set; }
    }
}
