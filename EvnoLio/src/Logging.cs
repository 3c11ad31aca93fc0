/*
 * Reports errors, warnings and exceptions to Sentry, with the plugin version, environment name and
 * current user attached. InitSentry has to run first. It stores the plugin as the environment,
 * metadata and logger source, and installs a filter that drops exception events not traced to
 * Zensavo assemblies. Each Capture method first calls SetScope, which reapplies the last user name
 * along with fresh version and environment values, and then sends the event. Errors raised inside
 * the Capture methods are caught and written to the plugin logger.
 */
using System;
using Sentry;
using System.Collections.Generic;
using System.Linq;

namespace EvnoLio
{
    public static class Logging
    {
        /// <summary>
        /// These three fields hold the same plugin object after InitSentry and are null before it;
        /// each use is either null-checked or wrapped in a try.
        /// </summary>
        private static IEnvironmentConfig _env;

        private static IPluginMetadata _metadata;

        private static IPluginLogger _logger;

        /// <summary>
        /// The last user name given to SetSentryUserScope; SetScope reuses it so that events
        /// captured here carry it.
        /// </summary>
        private static string _user = "Not set";

        /// <summary>
        /// True when any stack frame, in this exception or any nested inner one, comes from an
        /// assembly whose name starts with "Zensavo".
        /// </summary>
        public static bool IsZensavoException(Exception ex)
        {
            if (ex == null)
                return false;
            
            // Check if exception is from Zensavo assemblies
            var stackTrace = new System.Diagnostics.StackTrace(ex, false);
            var frames = stackTrace.GetFrames();
            // Frames whose method cannot be resolved count as non-Zensavo rather than throwing
            // inside the Sentry filter.
            if (frames != null && frames.Any(f => f?.GetMethod()?.Module.Assembly.GetName().Name?.StartsWith("Zensavo") == true))
                return true;
            
            // Recursively check inner exceptions
            if (ex is AggregateException aggEx)
                return aggEx.InnerExceptions.Any(IsZensavoException);
                
            return IsZensavoException(ex.InnerException);
        }
        
        public static void InitSentry(IPluginConfiguration plugin)
        {
            try
            {
                _env = plugin;
                _metadata = plugin;
                _logger = plugin;
                SentrySdk.Init(o =>
                {
                    o.Dsn = "https://public_key@sentry.example/0";
                    // Exceptions from unobserved tasks are not captured automatically.
                    o.DisableUnobservedTaskExceptionCapture();
                    
                    // Add filter to only send Zensavo exceptions to Sentry
                    o.SetBeforeSend((evt, hint) =>
                    {
                        // Events without an exception, such as captured messages, always pass;
                        // only exceptions from outside Zensavo code are dropped.
                        if (evt.Exception != null && !IsZensavoException(evt.Exception))
                        {
                            // Not a Zensavo exception – drop the event
                            return null;
                        }
                        return evt;
                    });
                    
                    // Sentry's own diagnostic output follows the plugin's debug setting.
                    o.Debug = plugin.GetDebug();
                });
            }
            catch (Exception e)
            {
                // A failed init is only reported, and the fields assigned above keep their values.
                plugin.WriteError("Failed to Initialize Sentry " + e.Message);
            }
        }
        
        public static void CaptureError(string msg)
        {
            try
            {
                // Refreshes the user, release and environment on the scope before each message.
                SetScope();
                SentrySdk.CaptureMessage(msg, SentryLevel.Error);
                SentrySdk.FlushAsync(new TimeSpan(10000));
            }
            catch (Exception)
            {
                _logger?.WriteError("Failed to capture error" + msg);
            }
        }
        
        public static void CaptureWarning(string msg)
        {
            try
            {
                SetScope();
                SentrySdk.CaptureMessage(msg, SentryLevel.Warning);
                SentrySdk.FlushAsync(new TimeSpan(10000));
            }
            catch (Exception)
            {
                _logger?.WriteError("Failed to capture Warning " + msg);
            }
        }
        
        public static void CaptureException(Exception exception)
        {
             try
            {
                SetScope();
                SentrySdk.CaptureException(exception);
                SentrySdk.FlushAsync(new TimeSpan(10000));
            }
            catch
            {
                _logger?.WriteError("Failed to Capture Exception " + exception.Message);
            }
        }
        
        private static void SetScope()
        {
            SetSentryUserScope(_user);
        }
        
        public static void SetSentryUserScope(string userEmail)
        {
            var currentVersion = "unknown";
            // Each lookup has its own try, so one failing value falls back to unknown without
            // losing the others; before InitSentry all three stay unknown.
            try
            {
                currentVersion = _metadata.PluginVersion();
            }
            catch (Exception)
            {
                // ignored
            }
            var environment = "unknown";
            try
            {
                environment = _env.GetEnvironmentName();
            }
            catch (Exception)
            {
                // ignored
            }
            var environmentVersion = "unknown";
            try
            {
                environmentVersion = _metadata.EnvironmentVersion();
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                // Null or empty input is stored as not logged in, so SetScope does not send an
                // empty user name.
                if (userEmail == null || userEmail == "")
                    userEmail = "not logged in";
                _user = userEmail;
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.User = new SentryUser {Username = userEmail};
                    scope.Release = currentVersion;
                    // The development environment name is reported as debug; every other name
                    // passes through unchanged.
                    if (environment == "development")
                        scope.Environment = "debug";
                    else
                        scope.Environment = environment;
                    scope.SetTag("Rhino-version", environmentVersion);
                });
            }
            catch (Exception)
            {
                _logger?.WriteError("Failed to Set Sentry User Scope");
            }
        }
        
        public static void SetSentryTag(string tagName, string tagValue)
        {
            // Null or empty values become unset; this method has no try, so errors from the SDK
            // reach the caller.
            if (tagValue == null || tagValue == "")
                tagValue = "unset";
            SentrySdk.ConfigureScope(scope =>
            {
                scope.SetTag(tagName, tagValue);
            });
        }

        public static void SetSentryScope(IPluginConfiguration plugin)
        {
            // Takes the user name from AuthHelper.LoggedInUser.
            SetSentryUserScope(AuthHelper.LoggedInUser);
        }

        public static void CaptureExceptionWithContext(Exception exception, Dictionary<string, string> tags = null, Dictionary<string, object> extras = null)
        {
            try
            {
                SetScope();

                // Tags with empty values and extras with null values are skipped; they are set
                // through ConfigureScope on the scope itself, not on this one event alone.
                SentrySdk.ConfigureScope(scope =>
                {
                    if (tags != null)
                    {
                        foreach (var tag in tags)
                        {
                            if (!string.IsNullOrEmpty(tag.Value))
                                scope.SetTag(tag.Key, tag.Value);
                        }
                    }
                    
                    if (extras != null)
                    {
                        foreach (var extra in extras)
                        {
                            if (extra.Value != null)
                                scope.SetExtra(extra.Key, extra.Value);
                        }
                    }
                });
                
                SentrySdk.CaptureException(exception);
                SentrySdk.FlushAsync(new TimeSpan(10000));
            }
            catch
            {
                _logger?.WriteError("Failed to Capture Exception with Context: " + exception.Message);
            }
        }

        public static void CaptureWarningWithContext(string message, Dictionary<string, string> tags = null, Dictionary<string, object> extras = null)
        {
            try
            {
                SetScope();
                
                // Applies the same tag and extra filtering as CaptureExceptionWithContext, then
                // sends a warning-level message.
                SentrySdk.ConfigureScope(scope =>
                {
                    if (tags != null)
                    {
                        foreach (var tag in tags)
                        {
                            if (!string.IsNullOrEmpty(tag.Value))
                                scope.SetTag(tag.Key, tag.Value);
                        }
                    }
                    
                    if (extras != null)
                    {
                        foreach (var extra in extras)
                        {
                            if (extra.Value != null)
                                scope.SetExtra(extra.Key, extra.Value);
                        }
                    }
                });
                
                SentrySdk.CaptureMessage(message, SentryLevel.Warning);
                SentrySdk.FlushAsync(new TimeSpan(10000));
            }
            catch (Exception)
            {
                _logger?.WriteError("Failed to capture Warning with Context: " + message);
            }
        }
    }
}
