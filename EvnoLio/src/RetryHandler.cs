/*
 * Retries HTTP requests from inside the HttpClient handler pipeline. Each attempt sends a fresh
 * copy made by the CloneAsync extensions, which buffer the body in memory and copy the headers and
 * properties. RetryHandler.SendAsync returns successes and responses under 500 at once. It retries
 * 5xx responses and socket or IO failures with growing delays. It reports retried successes and
 * final failures through Logging, and adds the action type from the request body through
 * FindActionType when one can be read.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoLio
{
    public static class HttpRequestMessageHelper
    {
        /// <summary>
        /// The original content is read on every call, so it has to be readable more than once; the
        /// copy keeps the method, URI, version, properties and headers.
        /// </summary>
        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage requestMessage)
        {
            var clonedRequestMessage = new HttpRequestMessage(requestMessage.Method, requestMessage.RequestUri)
            {
                Content = await requestMessage.Content.CloneAsync().ConfigureAwait(false),
                Version = requestMessage.Version
            };

            foreach (var prop in requestMessage.Properties)
            {
                clonedRequestMessage.Properties.Add(prop.Key, prop.Value);
            }

            foreach (var header in requestMessage.Headers)
            {
                clonedRequestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return clonedRequestMessage;
        }
        
        public static async Task<HttpContent> CloneAsync(this HttpContent httpContent)
        {
            if (httpContent == null)
                return null;
            // The whole body is held in memory and rewound, so the new StreamContent reads it from
            // the start.
            var ms = new System.IO.MemoryStream();
            await httpContent.CopyToAsync(ms).ConfigureAwait(false);
            ms.Position = 0;
            var clone = new StreamContent(ms);

            foreach (var header in httpContent.Headers)
            {
                // Content headers such as Content-Type are copied separately, because they belong
                // to the content and not to the request.
                clone.Headers.Add(header.Key, header.Value);
            }
            return clone;
        }
    }
    
    /// <summary>
    /// Retries 5xx responses and socket or IO transport errors, up to MaxAttempts attempts in total,
    /// with a linear backoff.
    /// </summary>
    public class RetryHandler : DelegatingHandler
    {
        /// <summary>
        /// Counts the first try as well, so a request is sent at most three times.
        /// </summary>
        private const int MaxAttempts = 3;
        public RetryHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;
            Exception lastException = null;
            int requestTried = 0;
            var startTime = DateTime.UtcNow;

            while (requestTried < MaxAttempts)
            {
                try
                {
                    // The caller's request itself is never sent, so it stays available for the
                    // next clone and for FindActionType.
                    var clonedRequest = await request.CloneAsync();
                    response = await base.SendAsync(clonedRequest, cancellationToken);

                    if (response.IsSuccessStatusCode)
                    {
                        // If this was a retry that succeeded, that's noteworthy
                        if (requestTried > 0)
                        {
                            var cloneActionType = FindActionType(clonedRequest);
                            var warningMsg = $"Succeeded sending data to url {clonedRequest.RequestUri.AbsolutePath} {cloneActionType} after trying {requestTried + 1} time(s)";
                            Logging.CaptureWarning(warningMsg);
                        }
                        return response;
                    }

                    // Non-retryable status codes
                    if ((int)response.StatusCode < 500)
                    {
                        // Based on use case, some 404 calls to process endpoints are expected and handled by the caller.
                        // So we must not retry when we see those.
                        if ( response.StatusCode == HttpStatusCode.NotFound && request.RequestUri.AbsolutePath.Contains("/process/"))
                        {
                            return response;
                        }
                        
                        var body = await response.Content.ReadAsStringAsync();
                        Logging.CaptureWarning($"Failed sending data to url {request.RequestUri.AbsolutePath} Status Code {response.StatusCode} {body}");
                        return response;
                    }

                    // From here on the status is 5xx; the response from the last attempt is kept
                    // undisposed so it can be returned below.
                    clonedRequest.Dispose();

                    // Only retry non-200 retryable responses 3 times to avoid exponential growth
                    if (requestTried < MaxAttempts - 1)
                    {
                        // Discard the failed response before retrying so its headers/body
                        // can be disposed and we don't build up headers from N failed attempts.
                        try { await response.Content.ReadAsStringAsync(); } catch { /* ignore */ }
                        response.Dispose();
                        response = null;
                        // The backoff grows linearly: 100 ms after the first failure, 200 ms after
                        // the second and none after the third; cancelling the token during the
                        // wait leaves through the OperationCanceledException handler.
                        await Task.Delay(TimeSpan.FromMilliseconds(100 * (requestTried + 1)), cancellationToken);
                    }
                }
                catch (HttpRequestException ex) when (ex.InnerException is System.IO.IOException || ex.InnerException is System.Net.Sockets.SocketException)
                {
                    // Retry on transport errors
                    lastException = ex;
                    // Only an HttpRequestException wrapping an IO or socket error is retried; any
                    // other exception propagates from the attempt where it happens.
                    var warningMsg = $"Transport error on attempt {requestTried + 1}/{MaxAttempts} for {request.RequestUri.AbsolutePath}: {ex.Message}";
                    Logging.CaptureWarning(warningMsg);
                    
                    if (requestTried < MaxAttempts - 1)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(100 * (requestTried + 1)), cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // A timeout through the token ends here too, because task cancellation derives
                    // from OperationCanceledException.
                    throw; // Don't retry cancellations
                }

                // Counts every attempt, so it equals MaxAttempts after the loop; for example,
                // three 503s leave 3, and the third response is returned.
                requestTried++;
            }

            // Final failure handling
            if (lastException != null)
            {
                // The reported duration runs from the first attempt and includes the backoff
                // waits.
                var totalDuration = (DateTime.UtcNow - startTime).TotalMilliseconds;
                var actionType = FindActionType(request);
                var tags = new System.Collections.Generic.Dictionary<string, string>
                {
                    {"retry_status", "exhausted"},
                    {"http_method", request.Method.ToString()}
                };
                
                var extras = new System.Collections.Generic.Dictionary<string, object>
                {
                    {"retry_attempts", requestTried},
                    {"total_duration_ms", totalDuration},
                    {"request_uri", request.RequestUri.AbsoluteUri},
                    {"inner_exception", lastException.InnerException?.GetType().Name ?? "none"}
                };
                
                if (!string.IsNullOrEmpty(actionType))
                    extras.Add("action_type", actionType);
                
                var msg = $"Failed sending data to url {request.RequestUri.AbsolutePath} {actionType} after {requestTried} attempts over {totalDuration:F0}ms due to transport errors";
                
                // Send as warning about retry exhaustion
                Logging.CaptureWarningWithContext(msg, tags, extras);
                
                // Then send the actual exception with context
                Logging.CaptureExceptionWithContext(lastException, tags, extras);
                
                // The stored HttpRequestException is rethrown after both reports are sent.
                throw lastException;
            }
            else
            {
                var finalActionType = FindActionType(request);
                // Here response is the last 5xx reply; its body is read for the report before the
                // response goes back to the caller.
                var errBody = await response.Content.ReadAsStringAsync();
                var finalMsg = $"Failed sending data to url {request.RequestUri.AbsolutePath} {finalActionType} after trying {requestTried} times{Environment.NewLine} Status Code {response.StatusCode} {errBody}{Environment.NewLine}{response?.Headers}{Environment.NewLine}{response?.Content}";
                Logging.CaptureWarning(finalMsg);
                return response;
            }
        }

        private static string FindActionType(HttpRequestMessage request)
        {
            var actionType = "";
            try {
                // Only requests whose path contains /actions? have their body parsed; otherwise,
                // or when parsing fails, the result is an empty string.
                if (request.RequestUri.AbsolutePath.Contains("/actions?"))
                {
                    var action = Newtonsoft.Json.JsonConvert.DeserializeObject<ZensavoAction>(request.Content.ReadAsStringAsync().Result);
                    actionType = action.Type;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return actionType;
        }
    }
}
