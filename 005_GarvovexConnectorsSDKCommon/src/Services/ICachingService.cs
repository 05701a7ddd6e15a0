/*
 * Contract for a string-keyed cache of strings and objects, where each save may give a lifetime in
 * seconds.
 */
namespace Garvovex.Connectors.SDK.Common.Services
{
    public interface ICachingService
    {
        string GetValue(string key);

        void SaveValue(string key, string value, int lifetimeInSeconds = -1);

        CachedResult<T> GetObject<T>(string key);

        void SaveObject<T>(string key, T serializableObject, int lifetimeInSeconds = -1);

        bool Remove(string key);
    }
}
