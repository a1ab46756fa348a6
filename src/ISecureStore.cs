namespace Welrelor.Indoor.Platform
{
    /// <summary>
    /// Secrets kept by the platform; Get returns null when nothing is stored under the key.
    /// </summary>
    public interface ISecureStore
    {
        string Get(string key);

        void Set(string key, string value);

        void Delete(string key);
    }
}
