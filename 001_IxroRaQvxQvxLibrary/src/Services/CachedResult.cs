/*
 * Wraps a cache lookup result. WasFound tells a stored default value apart from a miss, which is
 * the shared NONE instance for each T.
 */
namespace IxroRa.Qvx.QvxLibrary.Services
{
    public class CachedResult<T>
    {
        public static readonly CachedResult<T> NONE = new CachedResult<T>();

        public bool WasFound { get; private set; }

        public T Result { get; private set; }

        private CachedResult()
        {
            WasFound = false;
        }

        public CachedResult(T result)
        {
            WasFound = true;
            Result = result;
        }
    }
}
