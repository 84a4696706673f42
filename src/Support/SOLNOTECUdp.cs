using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support {
    /// <summary>
    /// UDP socket bound to a local port on all addresses that can join a multicast group. After
    /// Start each datagram received is raised through onDataString as UTF-8 text.
    /// </summary>
    public class SOLNOTECUdp : IDisposable {
        public bool traceRx;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, string> onDataString;
        private readonly UdpClient client;
        private volatile bool disposed;

        /// <summary>
        /// broadcast allows sending to broadcast addresses, reuseAddress lets other sockets share
        /// the port, join joins the multicast group address, and loopback has multicast sent by
        /// this machine come back to it.
        /// </summary>
        public SOLNOTECUdp(string address, int port, bool broadcast, bool reuseAddress, bool join, bool loopback) {
            IPAddress group = IPAddress.Parse(address);
            client = new UdpClient(AddressFamily.InterNetwork);
            try {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, reuseAddress);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                client.EnableBroadcast = broadcast;
                client.MulticastLoopback = loopback;
                if (join) {
                    client.JoinMulticastGroup(group);
                }
            } catch {
                client.Dispose();
                throw;
            }
        }

        public void Start() {
            new Thread(this.receive) {
                Name = "SOLNOTECUdp receive",
                IsBackground = true
            }.Start();
        }

        public void Send(string text, IPEndPoint remote) {
            byte[] data = Encoding.UTF8.GetBytes(text);
            client.Send(data, data.Length, remote);
        }

        private void receive() {
            while (!disposed) {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                string text;
                try {
                    text = Encoding.UTF8.GetString(client.Receive(ref sender));
                } catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) {
                    // An unreachable earlier destination is reported here; the socket still works.
                    continue;
                } catch (Exception ex) {
                    if (!disposed) {
                        onException?.Invoke("UDP receive", ex);
                    }

                    return;
                }

                // A socket closed by Dispose may still hand back an empty read.
                if (disposed) {
                    return;
                }

                if (traceRx) {
                    onConsole?.Invoke("UDP from " + sender + ": " + text);
                }

                try {
                    onDataString?.Invoke(sender, text);
                } catch (Exception ex) {
                    onException?.Invoke("UDP data from " + sender, ex);
                }
            }
        }

        /// <summary>
        /// This machine's IPv4 unicast addresses on interfaces that are up, loopback ones only
        /// when asked for.
        /// </summary>
        public static List<UnicastIPAddressInformation> localAddresses(bool loopback, Action<string> onConsole, Action<string, Exception> onException) {
            List<UnicastIPAddressInformation> list = new List<UnicastIPAddressInformation>();
            try {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (adapter.OperationalStatus != OperationalStatus.Up) {
                        continue;
                    }

                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses) {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && (loopback || !IPAddress.IsLoopback(address.Address))) {
                            list.Add(address);
                        }
                    }
                }
            } catch (Exception ex) {
                onException?.Invoke("Local addresses", ex);
            }

            onConsole?.Invoke("Local addresses found: " + list.Count);
            return list;
        }

        public void Dispose() {
            disposed = true;
            client.Dispose();
        }
    }
}
