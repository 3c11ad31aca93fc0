/*
 * Holds one realtime WebSocket to the API and turns its JSON notices into callbacks.
 * SetupCallBacks stores the three callbacks and the plugin, and it has to run first because every
 * other method logs and reads settings through that plugin; it can also open the socket.
 * OpenWebSocket replaces a dead socket, connects with the current user's bearer token and starts
 * ListenWebSocket on a background task. That task reads whole messages, dispatches them by
 * eventType and stops once the socket is no longer open. CloseWebSocket sends a normal close and
 * disposes the socket.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvnoLio
{
    public class WebSocketHelper
    {
        /// <summary>
        /// Fields match the notice's JSON keys by name; data is read only for variantDataUpdated.
        /// </summary>
        public class Message
        {
            public string eventType;
            public string actionId;
            public string message;
            public string variantId;
            public string resourceType;
            public string resourceId;
            public string clientInstanceId;
            public ZensavoData data;
        }
        /// <summary>
        /// OpenWebSocket and CloseWebSocket replace or null this while ListenWebSocket reads it on
        /// another task. The listener stops on null or on any state other than Open.
        /// </summary>
        private ClientWebSocket _clientWebSocketRhino;
        private Action<string, string> _onResourceChangedCallback;
        private Action<string, bool> _onVariantProcessedCallback;
        private Action<string, string[]> _onVariantDataUpdatedCallback;
        /// <summary>
        /// Created once per process load and sent with HTTP requests; processing notices carrying
        /// it are skipped as this client's own.
        /// </summary>
        public readonly static string ClientInstanceId = Guid.NewGuid().ToString();
        /// <summary>
        /// Static, so all instances share it and the last SetupCallBacks call decides its value.
        /// </summary>
        static IPluginConfiguration plugin;
        private static readonly int maxWebSocketMessageSize = 100000; // 100 KB
        public async Task SetupCallBacks(Action<string, string> onResourceChangedCallback,
            Action<string, bool> onVariantProcessedCallback,
            Action<string, string[]> onVariantDataUpdatedCallback, IPluginConfiguration iPlugin, bool openAfterSetup = true)
        {
            _onResourceChangedCallback = onResourceChangedCallback;
            _onVariantProcessedCallback = onVariantProcessedCallback;
            _onVariantDataUpdatedCallback = onVariantDataUpdatedCallback;
            plugin = iPlugin;
            // Pass openAfterSetup false to register callbacks now and connect later with
            // OpenWebSocket.
            if(openAfterSetup) await OpenWebSocket();
        }

        public async Task OpenWebSocket()
        {
            // An aborted socket, or one the server has closed, cannot connect again, so it is
            // disposed first.
            if (_clientWebSocketRhino != null
                && (_clientWebSocketRhino.State == WebSocketState.Aborted ||
                    _clientWebSocketRhino.State == WebSocketState.CloseReceived))
            {
                _clientWebSocketRhino.Dispose();
                _clientWebSocketRhino = null;
            }

            // A ClientWebSocket connects only once, so a closed or closing one is replaced by a
            // new one in state None.
            if (_clientWebSocketRhino == null || _clientWebSocketRhino.State == WebSocketState.Closed ||
                _clientWebSocketRhino.State == WebSocketState.CloseSent ||
                _clientWebSocketRhino.State == WebSocketState.CloseReceived)
            {
                _clientWebSocketRhino = new ClientWebSocket();
            }
            plugin.Debug("Websocket: " +  _clientWebSocketRhino.State.ToString());

            // Open or connecting sockets are left alone, so repeated calls do not start a second
            // listener.
            if (_clientWebSocketRhino.State != WebSocketState.Open
                && _clientWebSocketRhino.State != WebSocketState.Connecting)
            {
                var user = await AuthHelper.GetAuthenticatedUserAsync(plugin);
                // Without a signed-in user the new socket stays unconnected and no listener
                // starts.
                if (user == null) return;
                _clientWebSocketRhino.Options.SetRequestHeader("Authorization", $"Bearer " + user.AccessToken);
                try
                {
                    Logging.SetSentryTag("x-amzn-trace-id", "");
                    await _clientWebSocketRhino.ConnectAsync(new Uri($"wss://{plugin.GetSetting("ApiBaseUrl")}/realtime"),
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    plugin.WriteError("Failed to connect to websockets " + ex.Message);
                    Logging.CaptureWarning("WebSocket failed to connect " + ex.Message);
                    // The null field makes the listener started below exit at once, logging that
                    // it is not listening.
                    _clientWebSocketRhino = null;
                }

                plugin.Debug("Websocket: " + _clientWebSocketRhino?.State.ToString());

                _ = Task.Run(() => ListenWebSocket());
            }
        }

        public async Task CloseWebSocket()
        {
            // The finally block disposes and nulls the socket even when CloseAsync throws, so the
            // next OpenWebSocket creates a new one.
            if (_clientWebSocketRhino!=null && _clientWebSocketRhino.State != WebSocketState.Closed)
            {
                plugin.Debug("Websocket: closing");
                try
                {
                    await _clientWebSocketRhino.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                } catch (Exception e)
                {
                    Logging.CaptureException(e);
                    plugin.Debug("Websocket exception while closing " + e.Message);
                } finally
                {
                    plugin.Debug("Websocket: " + _clientWebSocketRhino.State.ToString());
                    _clientWebSocketRhino.Dispose();
                    _clientWebSocketRhino = null;
                }
                
            }
        }

        public bool IsOpen()
        {
            return _clientWebSocketRhino != null && _clientWebSocketRhino.State == WebSocketState.Open;
        }

        private async Task ListenWebSocket()
        {
            try
            {
                // Each message is read in 5000-byte chunks, which are decoded and appended until
                // the end-of-message flag arrives.
                byte[] buffer = new byte[5000];
                StringBuilder sb = new StringBuilder();
                while (_clientWebSocketRhino != null && _clientWebSocketRhino.State == WebSocketState.Open) {
                    sb.Clear(); // Clean
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _clientWebSocketRhino.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        string str = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        sb.Append(str);
                        str = null;
                    } while (!result.EndOfMessage && sb.Length < maxWebSocketMessageSize);

                    // Text that reached the limit is dropped without parsing.
                    if (sb.Length >= maxWebSocketMessageSize)
                    {
                        // Ignore message if we reach maxlength
                        plugin.Debug($"WebSocket Message larger than{maxWebSocketMessageSize} bytes ignored");
                    }
                    else try
                    {
                        var message = JsonConvert.DeserializeObject<Message>(sb.ToString());

                        // A close frame carries no text, so it lands in the else branch. The loop
                        // then ends because the state is no longer Open.
                        if (message != null && message.eventType != null)
                        {
                            // Processing notices from other clients report the variant with false;
                            // any eventType not handled here is ignored.
                            if (message.eventType == "variantActionProcessingSucceeded" &&
                                message.clientInstanceId != ClientInstanceId)
                            {
                                _onVariantProcessedCallback(message.variantId, false);
                            }
                            else if (message.eventType == "resourceChanged")
                            {
                                plugin.Debug("Message: resourceChanged");
                                _onResourceChangedCallback(message.resourceType, message.resourceId);
                            }
                            else if (message.eventType == "variantDataUpdated") {
                                // Sends the keys of data.MetaData, or an empty array when data or
                                // its metadata is missing.
                                string[] metaData = message?.data?.MetaData?.Keys.ToArray() ?? new string[] { };
                                _onVariantDataUpdatedCallback(message.variantId, metaData);
                            }
                        } else
                        {
                            plugin.Info("Websocket: ERROR " + result?.ToString());
                        }
                        // Clean message data 
                        result = null;
                        message = null;
                    }
                    catch (Exception e)
                    {
                        // A notice that cannot be read, or a callback that throws, is reported and
                        // listening goes on with the next notice.
                        Logging.CaptureException(e);
                        plugin.Debug("ListenWebSocket: ERROR " + e.Message);
                    }
                }

                // Clean listening wbSocket
                buffer = null;
                sb = null;
            }
            catch (WebSocketException e)
            {
                // Socket errors such as a dropped connection are only logged for debugging; other
                // exceptions are also captured.
                plugin.Debug("WebSocketException: ERROR " + e.Message);
            }
            catch (Exception e)
            {
                Logging.CaptureException(e);
                plugin.Debug("ListenWebSocket: ERROR " + e.Message);
            }
            finally
            {
                // Runs however listening ends; receiving resumes only after another OpenWebSocket
                // call.
                plugin.Debug("Websocket: NOT LISTENING");
            }
        }
    }
}
