namespace EvnoLio
{
    /// <summary>
    /// Logging sink supplied by the host plugin.
    /// </summary>
    public interface IPluginLogger
    {
        /// <summary>
        /// Logs a message with the Debug level
        /// </summary>
        void Debug(string message);
        
        /// <summary>
        /// Logs a message with the Info level
        /// </summary>
        void Info(string message);

        /// <summary>
        /// Logs a message with the Error level
        /// </summary>
        void WriteError(string message);
    }
}
