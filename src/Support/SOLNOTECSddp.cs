/*
 * Discovers devices by sending a request over UDP and collecting the replies that arrive within a
 * wait window. Search builds the request from the first local address and a random local port and
 * sends it twice. The receive callback filters each reply into a SOLNOTECSddpDevice, which is both
 * collected and reported through onFound.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;

namespace SOLNOTEC.Support {
    public class SOLNOTECSddp : IDisposable {
        public const string group = "239.255.255.250";
        public const int port = 1902;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECSddpDevice> onFound;

        public SOLNOTECSddp() {
        }

        public List<SOLNOTECSddpDevice> Search(string match = null, int seconds = 3) {
            onConsole?.Invoke(string.Format(ae.lb(101849085), match, seconds));
            List<SOLNOTECSddpDevice> devices = new List<SOLNOTECSddpDevice>();
            try {
                // Random.Next excludes its upper bound, so the port falls between 49152 and 64999.
                int localPort = new Random().Next(49152, 65000);
                string request = string.Format(ae.lb(101849055), localAddress(), localPort);
                System.Net.IPEndPoint remote = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ae.lb(101848972)), port);
                using (SOLNOTECUdp udp = new SOLNOTECUdp(ae.lb(101848972), localPort, false, false, true, true)) {
                    udp.traceRx = false;
                    udp.onConsole = delegate(string message) {
                        this.onConsole?.Invoke(message);
                    };
                    udp.onException = delegate(string message, Exception error) {
                        this.onException?.Invoke(message, error);
                    };
                    // Runs on the socket's receive path while Search sleeps, which is why devices
                    // is locked both here and when it is copied. Replies that fail the prefix or
                    // content check are ignored. When match is given, a device is kept only if its
                    // type, manufacturer, model or driver contains it, compared case-sensitively.
                    udp.onDataString = delegate(System.Net.IPEndPoint sender, string reply) {
                        if (string.IsNullOrEmpty(reply) || !reply.StartsWith(ae.lb(101850959), StringComparison.OrdinalIgnoreCase) || !reply.Contains(ae.lb(101849329))) {
                            return;
                        }

                        SOLNOTECSddpDevice device = new SOLNOTECSddpDevice(sender.Address.ToString(), reply);
                        if (!string.IsNullOrEmpty(match)) {
                            bool matches = device.Type.Contains(match) || device.Manufacturer.Contains(match) || device.Model.Contains(match) || device.Driver.Contains(match);
                            if (!matches) {
                                return;
                            }
                        }

                        lock (devices) {
                            devices.Add(device);
                        }

                        this.onFound?.Invoke(device);
                    };
                    // The request goes out twice, half a second apart, and replies are then
                    // awaited for seconds more, so a call takes about seconds plus 0.5 seconds.
                    udp.Start();
                    udp.Send(request, remote);
                    Thread.Sleep(500);
                    udp.Send(request, remote);
                    Thread.Sleep(seconds * 1000);
                }
            } catch (Exception ex) {
                // A failure is reported, and the devices gathered so far are still returned.
                onException?.Invoke(ae.lb(101848986), ex);
            }

            onConsole?.Invoke(string.Format(ae.lb(101848673), devices.Count));
            lock (devices) {
                return new List<SOLNOTECSddpDevice>(devices);
            }
        }

        /// <summary>
        /// Falls back to a fixed string when no local address is listed.
        /// </summary>
        private string localAddress() {
            onConsole?.Invoke(ae.lb(101848651));
            List<UnicastIPAddressInformation> list = SOLNOTECUdp.localAddresses(false, onConsole, onException);
            if (list.Count <= 0) {
                return ae.lb(101848616);
            }

            return list[0].Address.ToString();
        }

        /// <summary>
        /// Only clears onFound; Search keeps no socket open between calls.
        /// </summary>
        public void Dispose() {
            onConsole?.Invoke(ae.lb(101848638));
            onFound = null;
        }
    }
}
