
namespace EvnoLio
{
    /// <summary>
    /// Client, plugin and environment names and versions supplied by the host.
    /// </summary>
    public interface IPluginMetadata
    {
        /// <summary>
        /// Client provided user agent.
        /// </summary>
        /// <returns>Client user agent name.</returns>
        string UserAgentName();

        /// <summary>
        /// The Client version.
        /// </summary>
        /// <returns>Client user agent version.</returns>
        string UserAgentVersion();

        /// <summary>
        /// Plugin name.
        /// </summary>
        /// <returns>Plugin name.</returns>
        string PluginVersionName();

        /// <summary>
        /// Plugin version.
        /// </summary>
        /// <returns>Plugin version.</returns>
        string PluginVersion();

        /// <summary>
        /// The Environment name.
        /// </summary>
        /// <returns>Environment name.</returns>
        string EnvironmentVersionName();

        /// <summary>
        /// The Environment version.
        /// </summary>
        /// <returns>Environment version.</returns>
        string EnvironmentVersion();
    }
}
