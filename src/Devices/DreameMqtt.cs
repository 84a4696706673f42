/*
 * Keeps one robot's MQTT push channel open: Link builds the options and the topic from the robot
 * and the session, then makes one connect-and-subscribe attempt. A timer retries every five
 * seconds while the client is unlinked, and cGate serializes Link, the timer and Dispose. Incoming
 * "properties_changed" messages go out through onChanged. A credentials refusal sets cRefused,
 * which stops the retries until the next Link, and Dispose cancels cStop, after which nothing
 * links again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices {

    /// <summary>
    /// The push channel of one robot: an MQTT link (plain TCP) signed in with the
    /// session's uid and token, subscribed to the robot's status topic. It links
    /// again by itself after a drop until disposed, but not after the broker
    /// refused the credentials; Link with a renewed token tries again.
    /// </summary>
    public class DreameMqtt : IDisposable {

        /// <summary>
        /// The retry timer's first delay and its period.
        /// </summary>
        private const int cRetrySeconds = 5;
        /// <summary>
        /// Bounds each connect, subscribe or disconnect wait, so a call under cGate holds it for a
        /// limited time.
        /// </summary>
        private const int cWaitSeconds = 10;

        private readonly object cGate = new object();
        /// <summary>
        /// Cancelled only by Dispose; Link, retry and dropped all check it, so nothing links or
        /// reports after disposal.
        /// </summary>
        private readonly CancellationTokenSource cStop = new CancellationTokenSource();
        private IMqttClient cClient;
        private MqttClientOptions cOptions;
        private Timer cRetry;
        private string cDid = string.Empty;
        private string cTopic = string.Empty;
        /// <summary>
        /// Set by an auth refusal in connect and cleared by Link, so only a new Link, such as one
        /// with a renewed token, retries after a refusal.
        /// </summary>
        private bool cRefused;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>The robot's did and the changed properties, [{siid, piid, value}, ...].</summary>
        public Action<string, JArray> onChanged;
        /// <summary>true when subscribed, false when the link dropped.</summary>
        public Action<bool> onReady;
        /// <summary>The broker refused the credentials, with its reason.</summary>
        public Action<string> onRefused;

        /// <summary>
        /// Links (again, with the session's current token) to the broker at
        /// "host:port" and subscribes to the robot's status topic. Returns whether
        /// it is linked, after at most ten seconds.
        /// </summary>
        public bool Link(string hostAndPort, DreameRobotInfo robot, DreameSession session, string owner) {
            onConsole?.Invoke("DreameMqtt.Link: " + hostAndPort + " " + robot.did);
            lock (cGate) {
                try {
                    if (cStop.IsCancellationRequested) {
                        return false;
                    }
                    // "host:1883" splits into host "host" and port 1883; with no colon, or one at
                    // index 0, the whole text is the host and the port is left to the builder's
                    // default. A non-numeric port throws and makes Link return false.
                    int colon = hostAndPort.LastIndexOf(':');
                    cOptions = new MqttClientOptionsBuilder()
                        .WithTcpServer(colon > 0 ? hostAndPort.Substring(0, colon) : hostAndPort, colon > 0 ? int.Parse(hostAndPort.Substring(colon + 1)) : (int?)null)
                        .WithCredentials(session.uid, session.token)
                        .Build();
                    cDid = robot.did;
                    // For example "/status/<did>/<owner>/<model>/<region>/", with the trailing
                    // slash part of the filter.
                    cTopic = string.Format("/status/{0}/{1}/{2}/{3}/", robot.did, owner, robot.model, session.region);
                    cRefused = false;
                    // The client, its handlers and the timer are made once; a later Link reuses
                    // them and disconnects first so that the new options and token take effect.
                    if (cClient == null) {
                        cClient = new MqttClientFactory().CreateMqttClient();
                        cClient.ApplicationMessageReceivedAsync += received;
                        cClient.DisconnectedAsync += dropped;
                        cRetry = new Timer(retry, null, cRetrySeconds * 1000, cRetrySeconds * 1000);
                    } else if (cClient.IsConnected) {
                        // The wait is bounded and its outcome ignored; connect below runs whether
                        // or not the disconnect finished.
                        cClient.DisconnectAsync(new MqttClientDisconnectOptions(), cStop.Token).Wait(TimeSpan.FromSeconds(cWaitSeconds));
                    }
                } catch (Exception e) {
                    onException?.Invoke("DreameMqtt.Link", e);
                    return false;
                }
                // Still inside cGate, so the timer cannot race this attempt.
                return connect();
            }
        }

        // one attempt to link and subscribe; the caller holds cGate
        private bool connect() {
            try {
                // The linked source is cancelled either by Dispose or after ten seconds, whichever
                // comes first.
                using (CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(cStop.Token)) {
                    wait.CancelAfter(TimeSpan.FromSeconds(cWaitSeconds));
                    MqttClientConnectResult result = cClient.ConnectAsync(cOptions, wait.Token).GetAwaiter().GetResult();
                    // Only these two codes count as refused; any other failure is left to the
                    // timer to retry.
                    if (result.ResultCode == MqttClientConnectResultCode.BadUserNameOrPassword || result.ResultCode == MqttClientConnectResultCode.NotAuthorized) {
                        cRefused = true;
                        onConsole?.Invoke("DreameMqtt: refused, " + result.ResultCode);
                        onRefused?.Invoke(result.ResultCode.ToString());
                        return false;
                    }
                    if (!cClient.IsConnected) {
                        onConsole?.Invoke("DreameMqtt: not linked, " + result.ResultCode);
                        return false;
                    }
                    // onReady(true) is raised only after the subscribe completes.
                    cClient.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(cTopic).Build(), wait.Token).GetAwaiter().GetResult();
                }
                onConsole?.Invoke("DreameMqtt: subscribed " + cTopic);
                onReady?.Invoke(true);
                return true;
            } catch (Exception e) {
                onConsole?.Invoke("DreameMqtt: not linked, " + e.Message);
                return false;
            }
        }

        private void retry(object b) {
            // A tick that finds cGate busy is skipped, not queued, so ticks never pile up behind
            // Link or Dispose.
            if (!Monitor.TryEnter(cGate)) {
                return;                                          // Link is at it
            }
            try {
                // cStop is tested first, so a tick that arrives after Dispose has cleared the
                // client never reaches cClient.
                if (!cStop.IsCancellationRequested && !cRefused && !cClient.IsConnected) {
                    connect();
                }
            } finally {
                Monitor.Exit(cGate);
            }
        }

        private Task dropped(MqttClientDisconnectedEventArgs e) {
            // A failed connect attempt (ClientWasConnected false) and drops during disposal are
            // not reported; relinking is left to the timer.
            if (e.ClientWasConnected && !cStop.IsCancellationRequested) {
                onConsole?.Invoke("DreameMqtt: dropped, " + e.Reason);
                onReady?.Invoke(false);
            }
            return Task.CompletedTask;
        }

        private Task received(MqttApplicationMessageReceivedEventArgs e) {
            try {
                // Expects {"data": {"method": ..., "params": [...]}}; other messages pass silently
                // and unparsable ones go to onException.
                JToken data = JObject.Parse(e.ApplicationMessage.ConvertPayloadToString())["data"];
                if (DreameText.str(data?["method"]) == "properties_changed" && data["params"] is JArray changes) {
                    onChanged?.Invoke(cDid, changes);
                }
            } catch (Exception x) {
                onException?.Invoke("DreameMqtt.received", x);
            }
            return Task.CompletedTask;
        }

        public void Dispose() {
            onConsole?.Invoke("DreameMqtt.Dispose");
            // Cancelling before taking cGate aborts a connect that holds the lock, so Dispose does
            // not wait the full ten seconds.
            cStop.Cancel();
            lock (cGate) {
                cRetry?.Dispose();
                try {
                    if (cClient?.IsConnected == true) {
                        // Uses CancellationToken.None because cStop is already cancelled and would
                        // abort the disconnect at once.
                        cClient.DisconnectAsync(new MqttClientDisconnectOptions(), CancellationToken.None).Wait(TimeSpan.FromSeconds(cWaitSeconds));
                    }
                } catch (Exception e) {
                    onException?.Invoke("DreameMqtt.Dispose", e);
                }
                cClient?.Dispose();
                cClient = null;
            }
        }
    }
}
