/*
 * Bridges the EvnoLio API's plugin interfaces to the Rhino plugin. Most members forward to
 * RhinoHelper for stored preferences, session data and tokens, or to LogHelper with a "[Zensavo] "
 * prefix. GetSetting picks one of three fixed tables by the stored environment name, so calling
 * SetEnvironmentName changes which values every later lookup returns. The two static volatile
 * super-user fields are shared by all instances and read on each call, so any thread can switch
 * super-user behaviour at runtime.
 */
using EvnoLio;
using Api = EvnoLio;
using System;
using System.Collections.Generic;

namespace Zensavo
{
    public class ConfigHelper : IPluginConfiguration, IEnvironmentConfig, IUserSession, IPluginMetadata, IPluginLogger
    {
        /// <summary>
        /// Process-wide switch; it is volatile so a write from one thread is seen by readers on
        /// other threads without locking.
        /// </summary>
        public static volatile bool assumeSuperUser = false;
        /// <summary>
        /// Empty means no project access; any other value also turns on AssumeSuperUser.
        /// </summary>
        public static volatile string superUserProjectAccess = "";

        /// <summary>
        /// All three tables carry the same six keys, so a setting name that is valid in one
        /// environment is valid in all of them; AppBaseUrl holds the same value in each.
        /// </summary>
        private static readonly IDictionary<string, string> developmentSettings = new Dictionary<string, string>
        {
            { "ApiBaseUrl", "api-dev.platform.example" },
            { "AppBaseUrl", "app.platform.example" },
            { "AuthBaseUrl", "auth-dev.platform.example" },
            { "AuthUserPoolId", "<AUTH_USER_POOL_ID_DEVELOPMENT>" },
            { "AuthClientId", "<AUTH_CLIENT_ID_DEVELOPMENT>" },
            { "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
        };

        private static readonly IDictionary<string, string> productionSettings = new Dictionary<string, string>
        {
            { "ApiBaseUrl", "api.platform.example" },
            { "AppBaseUrl", "app.platform.example" },
            { "AuthBaseUrl", "auth.platform.example" },
            { "AuthUserPoolId", "<AUTH_USER_POOL_ID_PRODUCTION>" },
            { "AuthClientId", "<AUTH_CLIENT_ID_PRODUCTION>" },
            { "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
        };

        private static readonly IDictionary<string, string> unstableSettings = new Dictionary<string, string>
        {
            { "ApiBaseUrl", "api-unstable.platform.example" },
            { "AppBaseUrl", "app.platform.example" },
            { "AuthBaseUrl", "auth-unstable.platform.example" },
            { "AuthUserPoolId", "<AUTH_USER_POOL_ID_UNSTABLE>" },
            { "AuthClientId", "<AUTH_CLIENT_ID_UNSTABLE>" },
            { "SegmentWriteKey", "<SEGMENT_WRITE_KEY>" }
        };

        public bool AssumeSuperUser()
        {
            // Either the flag or a non-empty project access string is enough; a null
            // superUserProjectAccess also passes the != "" test.
            return assumeSuperUser || superUserProjectAccess != "";
        }

        public string SuperUserProjectAccess()
        {
            return superUserProjectAccess;
        }

        public void SetEnvironmentName(string environmentName)
        {
            RhinoHelper.SetEnvironmentName(environmentName);
        }

        public string GetEnvironmentName()
        {
            return RhinoHelper.GetEnvironmentName();
        }

        public bool GetDebug()
        {
            return RhinoHelper.GetDebug();
        }
        public void SetDebug(bool debug)
        {
            RhinoHelper.SetDebug(debug);
        }

        public bool GetWorkWithWalls()
        {
            return RhinoHelper.GetWorkWithWalls();
        }
        public void SetWorkWithWalls(bool workWithWalls)
        {
            RhinoHelper.SetWorkWithWalls(workWithWalls);
        }

        public bool GetWorkWithWindows()
        {
            return RhinoHelper.GetWorkWithWindows();
        }
        public void SetWorkWithWindows(bool workWithWindows)
        {
            RhinoHelper.SetWorkWithWindows(workWithWindows);
        }

        public bool GetOverwriteWalls()
        {
            return RhinoHelper.GetOverwriteWalls();
        }
        public void SetOverwriteWalls(bool overwriteWalls)
        {
            RhinoHelper.SetOverwriteWalls(overwriteWalls);
        }

        public string GetSetting(string settingName)
        {
            IDictionary<string, string> settings;
            string environmentName = RhinoHelper.GetEnvironmentName();
            // Matching is exact and case-sensitive, so "Production" or a null name reaches the
            // default branch and throws.
            switch (environmentName)
            {
                case "development":
                    settings = developmentSettings;
                    break;
                case "production":
                    settings = productionSettings;
                    break;
                case "unstable":
                    settings = unstableSettings;
                    break;
                default:
                    throw new Exception("Unknown environment: " + environmentName);
            }

            // A key missing from the chosen table throws rather than returning null, so callers
            // get either a value or an exception.
            if (settings.TryGetValue(settingName, out var value))
                return value;

            throw new Exception("Unknown setting: " + settingName);
        }

        /// <summary>
        /// CheckForUpdates.IncludePreRelease compares this with RunningVersion, the name of the
        /// assembly's folder; a match makes the running build include pre-release versions.
        /// </summary>
        public static string DeveloperVersion => "net48";

        public static void SetAutoSync(bool autoSync)
        {
            RhinoHelper.SetAutoSync(autoSync);
        }

        public static bool GetAutoSync()
        {
            return RhinoHelper.GetAutoSync();
        }

        /// <summary>
        /// Stores the token together with the user name through RhinoHelper; GetRefreshToken reads
        /// the token back.
        /// </summary>
        public void SaveRefreshToken(string refreshToken, string cognitoUserName)
        {
            RhinoHelper.SaveRefreshToken(refreshToken, cognitoUserName);
        }

        // --- IPluginLogger AND IUserSession ----------------------------------------------------

        public void Debug(string message)
        {
            LogHelper.Debug(message, "[Zensavo] ");
        }

        public void Info(string message)
        {
            LogHelper.Info(message, "[Zensavo] ");
        }

        public void WriteError(string message)
        {
            LogHelper.WriteError(message, "[Zensavo] ");
        }
        public void SignoutUser()
        {
            RhinoHelper.SignoutUser();
        }

        public string GetRefreshToken()
        {
            return RhinoHelper.GetRefreshToken();
        }

        public string GetUserId()
        {
            return RhinoHelper.GetUserId();
        }

        // --- IPluginMetadata METHODS -----------------------------------------------------------

        public string UserAgentName()
        {
            return "Zensavo-Rhino-plugin";
        }

        public string UserAgentVersion()
        {
            // Starts as "undetermined" so the user agent always carries a version string even if
            // reading it throws; the exception is reported both to the API's logging and to the
            // debug log.
            string version = CheckForUpdates.Undetermined;
            try
            {
                version = PluginVersion();
            }
            catch (Exception e)
            {
                Api.Logging.CaptureException(e);
                LogHelper.Debug("Failed getting RunningVersion" + e.Message, "[Zensavo] ");
            }
            return version;
        }

        public string PluginVersionName()
        {
            return "rhinoPluginVersion";
        }

        public string EnvironmentVersionName()
        {
            return "rhinoVersion";
        }

        public string PluginVersion()
        {
            // The name of the loaded assembly's folder, computed once and cached by
            // CheckForUpdates.
            return CheckForUpdates.RunningVersion;
        }

        public string EnvironmentVersion()
        {
            return Rhino.RhinoApp.Version.ToString();
        }
    }
}
