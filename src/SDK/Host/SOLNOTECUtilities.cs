/*
 * Address checks run off the caller's thread: validateHostAsync resolves a host name or address
 * and reports the first IPv4 address found (or else the first of any kind), or the failure; the
 * portOpenAsync extension then tries a TCP connection to one port of that address.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SOLNOTEC.SDK.Host {
    public static class SOLNOTECUtilities {
        private const int connectTimeout = 3000;  //* milliseconds a port has to accept

        /// <summary>
        /// onResolved gets the address and the host it came from; onInvalid, when given, gets the
        /// host that did not resolve.
        /// </summary>
        public static void validateHostAsync(string host, Action<string> onInvalid, Action<IPAddress, string> onResolved) {
            Task.Run(async () => {
                IPAddress address = null;
                try {
                    if (!IPAddress.TryParse(host ?? string.Empty, out address) && !string.IsNullOrWhiteSpace(host)) {
                        IPAddress[] found = await Dns.GetHostAddressesAsync(host.Trim());
                        address = found.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? found.FirstOrDefault();
                    }
                } catch (Exception) {
                    address = null;
                }
                if (address == null) {
                    onInvalid?.Invoke(host);
                    return;
                }
                onResolved(address, host);
            });
        }

        public static void portOpenAsync(this IPAddress address, int port, Action onOpen, Action onClosed) {
            Task.Run(async () => {
                bool open = false;
                try {
                    using (var client = new TcpClient(address.AddressFamily)) {
                        Task connect = client.ConnectAsync(address, port);
                        open = await Task.WhenAny(connect, Task.Delay(connectTimeout)) == connect && client.Connected;
                    }
                } catch (Exception) {
                    open = false;
                }
                if (open) {
                    onOpen?.Invoke();
                } else {
                    onClosed?.Invoke();
                }
            });
        }
    }
}
