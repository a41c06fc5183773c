/*
 * Stores string view preferences by key. Typed helpers handle enums, booleans and doubles, and
 * each typed getter takes a fallback value.
 */
namespace Zalralix.Services;

public interface IViewPreferencesService
{
    string Get(string key);
    void Set(string key, string value);
    T GetEnum<T>(string key, T fallback) where T : struct, Enum;
    bool GetBool(string key, bool fallback);
    double GetDouble(string key, double fallback);
    void SetEnum<T>(string key, T value) where T : struct, Enum;
    void SetBool(string key, bool value);
    void SetDouble(string key, double value);
}
