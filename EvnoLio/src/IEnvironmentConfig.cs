/*
 * Contract for getting and setting the environment name and debug flag, and for reading named
 * settings.
 */
namespace EvnoLio
{
    public interface IEnvironmentConfig
    {
        void SetEnvironmentName(string environmentName);
        string GetEnvironmentName();
        bool GetDebug();
        void SetDebug(bool debug);
        string GetSetting(string settingName);
    }
}
