// A plain stand-in for a home router's UPnP Internet Gateway Device, which is a device and can't
// be had here. It does only what UpnpMapper sends and reads: it answers the SSDP search for an
// InternetGatewayDevice with the LOCATION of its device description on 127.0.0.1, that
// description names a WANIPConnection service with its controlURL, and the control URL keeps
// each AddPortMapping it is sent and prints it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZendaNor.GatewayStub
{
    public class GatewayServer
    {
        private const string DeviceType = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
        private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
        private const string ControlPath = "/ctl/IPConn";

        private readonly int _port;
        private readonly HttpListener _http = new HttpListener();
        private readonly UdpClient _ssdp = new UdpClient(new IPEndPoint(IPAddress.Any, 1900));
        private readonly Dictionary<string, string> _mappings = new Dictionary<string, string>();

        public GatewayServer(int port)
        {
            _port = port;
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            _http.Start();
            new Thread(AnswerSearches) { IsBackground = true, Name = "gateway-ssdp" }.Start();
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true, Name = "gateway-http" }.Start();
        }

        public void Stop()
        {
            _ssdp.Close();
            _http.Close();
        }

        /// <summary>The internal "client:port" that an external port and protocol map to, or null.</summary>
        public string MappingOf(string protocol, int externalPort)
        {
            lock (_mappings)
                return _mappings.TryGetValue(protocol + " " + externalPort, out string to) ? to : null;
        }

        private void AnswerSearches()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string text;
                try { text = Encoding.ASCII.GetString(_ssdp.Receive(ref from)); }
                catch (Exception) { return; }
                if (!text.StartsWith("M-SEARCH", StringComparison.OrdinalIgnoreCase) || text.IndexOf(DeviceType, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // The reply carries only ST and LOCATION and goes out at once. A UPnP device also
                // sends CACHE-CONTROL, EXT, SERVER and USN headers and waits a random delay up to
                // the search's MX seconds.
                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: " + DeviceType
                    + "\r\nLOCATION: http://127.0.0.1:" + _port + "/rootDesc.xml\r\n\r\n");
                try { _ssdp.Send(reply, reply.Length, from); }
                catch (Exception) { return; }
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            int status = 200;
            string reply = string.Empty;
            if (ctx.Request.HttpMethod == "GET" && path == "/rootDesc.xml")
            {
                reply = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>" + DeviceType
                    + "</deviceType><serviceList><service><serviceType>" + ServiceType + "</serviceType><controlURL>" + ControlPath
                    + "</controlURL></service></serviceList></device></root>";
            }
            else if (ctx.Request.HttpMethod == "POST" && path == ControlPath)
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                // Success gets an empty 200 body and failure an empty 500. A real gateway answers
                // with a SOAP AddPortMappingResponse or a SOAP fault carrying a UPnP error code.
                status = AddPortMapping(ctx.Request.Headers["SOAPACTION"], body) ? 200 : 500;
            }
            else status = 404;

            byte[] data = Encoding.UTF8.GetBytes(reply);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml; charset=\"utf-8\"";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private bool AddPortMapping(string soapAction, string body)
        {
            if (soapAction == null || soapAction.Trim('"') != ServiceType + "#AddPortMapping") return false;
            string external = Arg(body, "NewExternalPort"), protocol = Arg(body, "NewProtocol");
            string internalPort = Arg(body, "NewInternalPort"), client = Arg(body, "NewInternalClient");
            if (!int.TryParse(external, out _) || protocol == null || !int.TryParse(internalPort, out _) || client == null)
                return false;
            // A mapping already held for another client is overwritten here, where a real gateway
            // refuses it with a conflict error. Lease duration, remote host and description are
            // ignored.
            lock (_mappings) _mappings[protocol + " " + external] = client + ":" + internalPort;
            Console.WriteLine("AddPortMapping " + protocol + " " + external + " -> " + client + ":" + internalPort);
            return true;
        }

        private static string Arg(string body, string name)
        {
            Match m = Regex.Match(body, "<" + name + ">\\s*([^<\\s]+)\\s*</" + name + ">");
            return m.Success ? m.Groups[1].Value : null;
        }
    }
}
