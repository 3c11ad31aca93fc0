/*
 * Sends usage analytics through the Segment client. Initialize sets up the client with the
 * plugin's write key and keeps the plugin for later lookups, so it must run before Track or
 * Identify. Identify sends the user's traits, and Track sends named events for the authenticated
 * user. CurrentProjectId and CurrentVariantId are shared static values that Track adds to each
 * event while they are set.
 */
using System;
using System.Collections.Generic;
using Segment;
using Segment.Model;

namespace EvnoLio
{
    public static class AnalyticsHelper
    {
        private static IPluginConfiguration _plugin;
        public static string CurrentProjectId { get; set; }
        public static string CurrentVariantId { get; set; }
        
        public static void Initialize(IPluginConfiguration plugin)
        {
            Segment.Analytics.Initialize(plugin.GetSetting("SegmentWriteKey"));
            _plugin = plugin;
        }
        /// <summary>
        /// Because it is async void, callers cannot await it, and it returns before the event is
        /// sent. Nothing is sent when no authenticated user comes back. The caller's dictionary is
        /// changed in place, and Add throws if it already holds a plugin or version key.
        /// </summary>
        public static async void Track(string eventName, Dictionary<string, object> properties = null)
        {
            User user = await AuthHelper.GetAuthenticatedUserAsync(_plugin);
            if (user != null)
            { 
                if (properties == null)
                    properties = new Dictionary<string, object>();
                properties.Add("plugin", "Rhino");
                properties.Add("version", _plugin.PluginVersion());
                if(CurrentProjectId != null)
                    properties["projectId"] = CurrentProjectId;
                if(CurrentVariantId != null)
                    properties["variantId"] = CurrentVariantId;
                Segment.Analytics.Client.Track(user.Id, eventName, properties);
            }
        }

        internal static void Identify(User user)
        {
            string osType = "Unknown";
            if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                osType = "Windows";
            else if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                osType = "OSX";
            else if(System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                osType = "Linux";
            
            // The keys for the environment and plugin versions come from the plugin itself, so
            // they can differ between plugins.
            Segment.Analytics.Client.Identify(user.Id, new Traits()
            {
                { "email", user.Email },
                { _plugin.EnvironmentVersionName(), _plugin.EnvironmentVersion() },
                { _plugin.PluginVersionName(), _plugin.PluginVersion() },
                { "OS", osType },
            });
        }
    }
}
