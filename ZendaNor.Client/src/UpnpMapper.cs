/*
 * Makes a local TCP port reachable from outside a home router. EnsureReachable starts a thread
 * that first adds an inbound Windows firewall rule and then asks the router to forward the port.
 * Forwarding is a chain where each step feeds the next: SSDP discovery gives the description URL,
 * the description gives the WAN control URL and service type, a socket connect picks the local
 * address facing the router, and a SOAP AddPortMapping call uses all three. A null or false result
 * at any step ends the chain, and no state is kept between calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZendaNor.Client
{
    // Best-effort UPnP IGD port mapping + firewall rule, so a host behind a home
    // router can receive transfers. Every step silently no-ops on failure.
    public static class UpnpMapper
    {
        // Runs everything on a background thread; never throws, never blocks startup.
        public static void EnsureReachable(int port)
        {
            // Each step has its own try, so a failed firewall rule does not stop the mapping
            // attempt. IsBackground lets the process exit without waiting for this thread.
            new Thread(() => { try { AllowFirewall(port); } catch { } try { MapPort(port); } catch { } })
            { IsBackground = true, Name = "upnp-map" }.Start();
        }

        /// <summary>
        /// Returns true only when the router answers AddPortMapping with HTTP 200. Exceptions from
        /// the description download or URI parsing reach the caller, and EnsureReachable swallows
        /// them.
        /// </summary>
        public static bool MapPort(int port)
        {
            string location = Discover();
            if (location == null) return false;
            string ctl, svc;
            if (!GetControlUrl(location, out ctl, out svc)) return false;
            // The host is taken from the LOCATION URL, so the local address chosen is the one on
            // the interface that reaches the router.
            string localIp = GetLocalIpFor(new Uri(location));
            if (localIp == null) return false;
            return AddMapping(ctl, svc, port, localIp);
        }

        // SSDP M-SEARCH, sent twice for UDP loss. Returns the LOCATION URL of the
        // Internet Gateway Device, or null if none answers within ~4s.
        private static string Discover()
        {
            string req = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n";
            byte[] data = Encoding.ASCII.GetBytes(req);
            using (UdpClient udp = new UdpClient())
            {
                // Each Receive waits at most 3s and throws on timeout, which ends the loop. The
                // total wait is therefore bounded by the 4s deadline or by the first silent 3s
                // gap.
                udp.Client.ReceiveTimeout = 3000;
                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                try { udp.Send(data, data.Length, multicast); udp.Send(data, data.Length, multicast); }
                catch { return null; }

                DateTime deadline = DateTime.UtcNow.AddSeconds(4);
                while (DateTime.UtcNow < deadline)
                {
                    try
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] resp = udp.Receive(ref from);
                        string text = Encoding.ASCII.GetString(resp);
                        // The first reply with a LOCATION header is taken, whichever device sent
                        // it.
                        Match m = Regex.Match(text, @"LOCATION:\s*(\S+)", RegexOptions.IgnoreCase);
                        if (m.Success) return m.Groups[1].Value.Trim();
                    }
                    catch { break; } // timeout
                }
            }
            return null;
        }

        // Fetch the device description and pull the WAN(IP|PPP)Connection control URL.
        private static bool GetControlUrl(string location, out string controlUrl, out string serviceType)
        {
            controlUrl = null; serviceType = null;
            string xml;
            using (WebClient wc = new WebClient()) xml = wc.DownloadString(location);

            // Prefer WANIPConnection, fall back to WANPPPConnection.
            string[] types = { "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANPPPConnection:1" };
            foreach (string t in types)
            {
                int idx = xml.IndexOf(t, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                // Searching from the service type's offset picks the first controlURL that follows
                // that service in the description text.
                Match m = Regex.Match(xml.Substring(idx), @"<controlURL>\s*([^<]+)</controlURL>", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string u = m.Groups[1].Value.Trim();
                    Uri baseUri = new Uri(location);
                    // Absolute URLs are kept as they are. A relative path is resolved against the
                    // LOCATION URL's scheme, host and port.
                    controlUrl = u.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u : new Uri(baseUri, u).ToString();
                    serviceType = t;
                    return true;
                }
            }
            return false;
        }

        // The local IP the OS would use to reach the gateway (no packets sent).
        private static string GetLocalIpFor(Uri gateway)
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a datagram socket only sets its default peer, so the OS fills
                    // LocalEndPoint from its route lookup. Port 80 is used when the URI reports
                    // none.
                    s.Connect(gateway.Host, gateway.Port > 0 ? gateway.Port : 80);
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
            }
            catch { return null; }
        }

        private static bool AddMapping(string controlUrl, string serviceType, int port, string localIp)
        {
            // The external and internal ports are the same number. The remote host is left empty
            // so any source is accepted, and a lease of 0 asks for a mapping with no expiry.
            string body =
                "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:AddPortMapping xmlns:u=\"" + serviceType + "\">" +
                "<NewRemoteHost></NewRemoteHost>" +
                "<NewExternalPort>" + port + "</NewExternalPort>" +
                "<NewProtocol>TCP</NewProtocol>" +
                "<NewInternalPort>" + port + "</NewInternalPort>" +
                "<NewInternalClient>" + localIp + "</NewInternalClient>" +
                "<NewEnabled>1</NewEnabled>" +
                "<NewPortMappingDescription>ZendaNor</NewPortMappingDescription>" +
                "<NewLeaseDuration>0</NewLeaseDuration>" +
                "</u:AddPortMapping></s:Body></s:Envelope>";
            byte[] data = Encoding.UTF8.GetBytes(body);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(controlUrl);
            req.Method = "POST";
            req.ContentType = "text/xml; charset=\"utf-8\"";
            // The quoted SOAPACTION is the service type plus #AddPortMapping, which matches the u:
            // namespace used in the body.
            req.Headers.Add("SOAPACTION", "\"" + serviceType + "#AddPortMapping\"");
            req.Timeout = 5000;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return resp.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException) { return false; }
        }

        // Add a firewall allow rule so the inbound connection that the mapping
        // forwards is actually accepted. Runs netsh directly (no cmd window) and
        // waits up to 4s for it to finish.
        private static void AllowFirewall(int port)
        {
            try
            {
                // Only TCP on the given local port is opened, which matches the TCP protocol of
                // the router mapping.
                var psi = new System.Diagnostics.ProcessStartInfo("netsh", "advfirewall firewall add rule name=\"ZendaNor P2P\" dir=in action=allow protocol=TCP localport=" + port)
                { UseShellExecute = false, CreateNoWindow = true };
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
                    if (p != null && !p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
            }
            catch { }
        }
    }
}
