namespace EvnoLio
{
    /// <summary>
    /// Everything the SDK asks of the program that hosts it.
    /// </summary>
    public interface IPluginConfiguration : IEnvironmentConfig, IUserSession, IPluginMetadata, IPluginLogger
    {
    }
}
