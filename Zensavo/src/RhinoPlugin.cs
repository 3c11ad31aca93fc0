/*
 * Rhino plug-in entry point that sets up error reporting, analytics and the side panel when Rhino
 * loads it. OnLoad first loads Sentry.dll from the plug-in's own folder, then initializes Sentry
 * and analytics from RhinoHelper.PluginConfig. It subscribes to unobserved task exceptions and
 * finally calls LoadPanel, which registers the panel and loads AWSSDK.Core.dll from that same
 * folder. The static Instance, set in the constructor, gives other code access to the plug-in
 * object.
 */
using System;
using Rhino.PlugIns;
using Rhino.UI;
using System.Reflection;
using System.Threading.Tasks;
using System.IO;
using EvnoLio;
using System.Drawing;
using System.Collections.Generic;
using System.Text;

namespace Zensavo
{
    public class RhinoPlugin : PlugIn
    {
        /// <summary>
        /// Assigned by the constructor, so it refers to the most recently constructed plug-in.
        /// </summary>
        public static RhinoPlugin Instance { get; private set; }

        public RhinoPlugin()
        {
            Instance = this;
        }

        private void LoadPanel()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("RhinoPlugin.EmbeddedResources.logo.ico");
            // The icon is read from an embedded resource stream and passed to RegisterPanel below.
            var icon = new Icon(stream);

            Panels.RegisterPanel(this, typeof(ZensavoPanel), "Zensavo", icon);

            var location = Assembly.GetExecutingAssembly().Location;
            // Keeps everything before the last separator, so "C:\p\Zensavo.rhp" becomes "C:\p".
            var dirPath = location.Substring(0, location.LastIndexOf(Path.DirectorySeparatorChar));
            try
            {
                var path = dirPath + Path.DirectorySeparatorChar + "AWSSDK.Core.dll";
                Assembly.LoadFrom(path);
            }
            catch (Exception ex)
            {
                // A failed load is reported and logged but does not stop the plug-in from loading.
                Logging.CaptureException(ex);
                LogHelper.Debug("Loading AWSSDK.Core.dll failed, path: " + dirPath + Path.DirectorySeparatorChar + "AWSSDK.Core.dll", "[Zensavo] ");
            }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            string dirPath = "";
            try
            {
                var location = Assembly.GetExecutingAssembly().Location;
                dirPath = location.Substring(0, location.LastIndexOf(Path.DirectorySeparatorChar));
                var path = dirPath + Path.DirectorySeparatorChar + "Sentry.dll";
                Assembly.LoadFrom(path);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the Sentry and analytics setup below still
                // runs.
                LogHelper.WriteError("Loading Sentry.dll failed, path: " + dirPath + Path.DirectorySeparatorChar + "Sentry.dll " + ex.Message, "[Zensavo] ");
            }

            Logging.InitSentry(RhinoHelper.PluginConfig);
            AnalyticsHelper.Initialize(RhinoHelper.PluginConfig);

            // The handler is attached to a static event that covers every task in the process.
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            LogHelper.Debug("RhinoPlugin.OnLoad: Plugin.PathFromName(this.Name)= " + PlugIn.PathFromName(Name), "[Zensavo] ");
            LogHelper.Debug("RhinoPlugin.OnLoad: Assembly.GetExecutingAssembly()= " + Assembly.GetExecutingAssembly().Location, "[Zensavo] ");

            LoadPanel();

            return base.OnLoad(ref errorMessage);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var dllNames = new List<string>()
            {
                "ZensavoLibrary",
                "ZensavoGrasshopperPlugin",
                "EvnoLio"
            };

            Logging.SetSentryScope(RhinoHelper.PluginConfig);
            // The first inner exception whose Source names a listed assembly sends the whole
            // aggregate as an exception and discards the text built so far. If none match, each
            // inner exception's source, message, stack trace and target site are combined into one
            // warning.
            if (e.Exception is AggregateException aggregateException)
            {
                var errorMessage = new StringBuilder();
                errorMessage.AppendLine("UnobservedTaskException");
                foreach (var exception in aggregateException.InnerExceptions)
                {
                    if (dllNames.Contains(exception.Source))
                    {
                        Logging.CaptureException(e.Exception);
                        return;
                    }

                    errorMessage.AppendLine(exception.Source);
                    errorMessage.AppendLine(exception.Message);
                    errorMessage.AppendLine(exception.StackTrace);
                    errorMessage.AppendLine(exception.TargetSite?.ToString());
                }

                Logging.CaptureWarning(errorMessage.ToString());
            }
            else if (e.Exception != null)
            {
                // Only exceptions whose source is a listed assembly are reported as exceptions;
                // all others become a text warning.
                if (e.Exception.Source != null && dllNames.Contains(e.Exception.Source))
                {
                    Logging.CaptureException(e.Exception);
                    return;
                }

                var message = "UnobservedTaskException from " + e.Exception.Source + " "
                                                               + Environment.NewLine + e.Exception.Message +
                                                               Environment.NewLine + e.Exception.StackTrace;

                Logging.CaptureWarning(message);
            }
        }
    }
}
