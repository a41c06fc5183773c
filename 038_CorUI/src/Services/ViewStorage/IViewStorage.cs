/*
 * Async key-based get and set for bool, string, float and int values; only GetString returns a
 * nullable result.
 */
using System.Threading.Tasks;

namespace CorUI.Services.ViewStorage
{
    public interface IViewStorage
    {
        Task<bool> GetBool(string key);

        Task<string?> GetString(string key);

        Task<float> GetFloat(string key);

        Task<int> GetInt(string key);

        Task SetBool(string key, bool value);

        Task SetString(string key, string value);

        Task SetFloat(string key, float value);

        Task SetInt(string key, int value);
    }
}
