/*
 * Writes prefixed messages to the Rhino command line. Debug output is gated by a flag read lazily
 * from the plugin config on the first Debug call, and is sent through Eto to the UI thread when
 * called off it; Info and WriteError always write.
 */
using EvnoLio;
using Rhino;


namespace Zensavo
{
    public static class LogHelper
    {
        private static bool isInitialized = false;

        /// <summary>
        /// Defaults to true; the first Debug call reloads it from config, overwriting any earlier
        /// assignment.
        /// </summary>
        public static bool isDebug = true;

        public static void LoadConfig()
        {
            isDebug = RhinoHelper.PluginConfig.GetDebug();
        }


        public static void LoadConfigIfNeeded()
        {
            if (!isInitialized)
            {
                LoadConfig();
                isInitialized = true;
            }
        }

        public static void Debug(string message, string prefix = "[Zensavo] ")
        {
            LoadConfigIfNeeded();

            if (isDebug)
            {
                // Off the UI thread, the write goes through Eto's Invoke.
                if (RhinoApp.InvokeRequired)
                {
                    Eto.Forms.Application.Instance.Invoke(() =>
                        {
                            RhinoApp.WriteLine(prefix + message);
                        });
                }
                else
                    RhinoApp.WriteLine(prefix + message);
            }
        }

        public static void Info(string message, string prefix = "[Zensavo] ")
        {
            RhinoApp.WriteLine(prefix + message);
        }

        public static void WriteError(string msg, string prefix = "[Zensavo] ")
        {
            // Unlike Info, any exception from the write is swallowed.
            try
            {
                RhinoApp.WriteLine(prefix + msg);
            }
            catch
            {
                // Nothing we can do
            }
        }
    }
}
