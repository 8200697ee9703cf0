/*
 * Speaks a length-prefixed binary TCP protocol to a ZendaNor server. It offers transfers, uploads
 * a serialized manifest, uploads and downloads shard files. Every operation first calls
 * ResolveServer, which fills the shared _serverIp/_serverPort cache from, in order, a peer
 * endpoint, the configured address, a registry lookup, or loopback. Manifest and shard uploads
 * then ask the resolved port for a worker port and connect there. Offers and downloads use the
 * resolved port directly. Upload replies are checked by ReadResponse, which turns an ERRR reply
 * into an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using ZendaNor.Shared;

namespace ZendaNor.Client
{
    // Handles all client-side protocol operations against the ZendaNor TCP server.
    public class TransferClient
    {
        private readonly ClientConfig _config;
        /// <summary>
        /// Cached server address; an empty _serverIp means "unresolved" to ResolveServer, so any
        /// method that empties it forces the next operation to resolve again.
        /// </summary>
        private string _serverIp;
        private int _serverPort;
        /// <summary>
        /// Optional direct peer endpoint; when _peerIp is non-empty it takes priority over the
        /// configured address and the registry.
        /// </summary>
        private string _peerIp;
        private int _peerPort;

        public TransferClient(ClientConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        // Discards the cached server address so the next operation re-resolves it.
        public void ResetServerAddress()
        {
            // Only the emptiness of _serverIp is tested in ResolveServer, so after this call a set
            // peer endpoint or the config is consulted again before the registry.
            _serverIp = string.Empty;
            _serverPort = 0;
        }

        // Points every subsequent operation directly at a peer's own ZendaNor server.
        // Once set, the registry is no longer consulted.
        public void SetPeerEndpoint(string ip, int port)
        {
            _peerIp = ip;
            _peerPort = port;
            // The cache must be cleared here, otherwise ResolveServer would return early with the
            // previously cached address and the new peer would never be used.
            _serverIp = string.Empty;
            _serverPort = 0;
        }

        public void ClearPeerEndpoint()
        {
            // With the peer and the cache both cleared, the next resolve falls through to the
            // configured address or the registry.
            _peerIp = null;
            _peerPort = 0;
            _serverIp = string.Empty;
            _serverPort = 0;
        }

        // Sends an OFFR request to the server and waits for ACCP or REJC.
        // Returns true if accepted, false if rejected.
        public bool RequestTransfer(string senderName, string fileName, long fileSizeBytes, bool passwordProtected)
        {
            ResolveServer();
            using (TcpClient tcp = new TcpClient(_serverIp, _serverPort))
            {
                tcp.SendTimeout = 10_000;
                tcp.ReceiveTimeout = 120_000; // 2 min — wait for recipient Accept/Reject

                using (NetworkStream stream = tcp.GetStream())
                {
                    // OFFR header
                    byte[] header = Encoding.ASCII.GetBytes("OFFR");
                    stream.Write(header, 0, 4);

                    // Wire layout after "OFFR": a 4-byte length in BitConverter byte order, then
                    // UTF-8 bytes. For sender "abc" that is length 3 followed by 3 bytes. Null
                    // names are sent as zero-length strings.
                    byte[] senderBytes = Encoding.UTF8.GetBytes(senderName ?? string.Empty);
                    stream.Write(BitConverter.GetBytes(senderBytes.Length), 0, 4);
                    stream.Write(senderBytes, 0, senderBytes.Length);

                    byte[] fileNameBytes = Encoding.UTF8.GetBytes(fileName ?? string.Empty);
                    stream.Write(BitConverter.GetBytes(fileNameBytes.Length), 0, 4);
                    stream.Write(fileNameBytes, 0, fileNameBytes.Length);

                    // The 8-byte file size is followed by a single flag byte, 1 when password
                    // protected and 0 otherwise, ending the request.
                    stream.Write(BitConverter.GetBytes(fileSizeBytes), 0, 8);
                    stream.WriteByte((byte)(passwordProtected ? 1 : 0));
                    stream.Flush();

                    // Wait for ACCP or REJC
                    byte[] respBytes = new byte[4];
                    int readBytes = 0;
                    while (readBytes < 4)
                    {
                        // Read may return fewer bytes than asked, so the loop keeps reading until
                        // all four reply bytes arrive. A zero-byte read means the peer hung up.
                        int n = stream.Read(respBytes, readBytes, 4 - readBytes);
                        if (n == 0) throw new System.IO.IOException("Recipient closed the connection before answering.");
                        readBytes += n;
                    }
                    // Only ACCP and REJC are recognised; any other four-byte reply raises an
                    // IOException carrying the text received.
                    string response = Encoding.ASCII.GetString(respBytes).Trim();
                    if (response == "ACCP") return true;
                    if (response == "REJC") return false;
                    throw new System.IO.IOException("Unexpected response from recipient: " + response);
                }
            }
        }

        // Determines the current IP and port of the ZendaNor server: cached value,
        // peer endpoint, configured address, or the discovery registry.
        private void ResolveServer()
        {
            // A cached address wins even if a peer endpoint was set later by direct field use;
            // only SetPeerEndpoint/ClearPeerEndpoint/ResetServerAddress empty the cache.
            if (!string.IsNullOrEmpty(_serverIp))
            {
                return; // Already resolved
            }

            if (!string.IsNullOrEmpty(_peerIp))
            {
                _serverIp = _peerIp;
                _serverPort = _peerPort;
                return;
            }

            // The configured address is used only when no peer endpoint is set, and its port is
            // taken as-is without validation.
            if (!string.IsNullOrEmpty(_config.ServerIp))
            {
                _serverIp = _config.ServerIp;
                _serverPort = _config.ServerPort;
                return;
            }

            try
            {
                // Trailing slashes are trimmed before appending, so a RegistryUrl ending in "/"
                // and one without both end in a single "/lookup".
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_config.RegistryUrl.TrimEnd('/') + "/lookup");
                req.Timeout = 5000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    string json = reader.ReadToEnd();
                    _serverIp = ExtractJsonString(json, "ip");
                    // A missing or non-numeric "port" yields an empty or unparsable string, so
                    // TryParse fails and the port defaults to 9500. A missing "ip" leaves
                    // _serverIp empty, so the cache does not hold and the registry is queried
                    // again next time.
                    if (!int.TryParse(ExtractJsonString(json, "port"), out _serverPort))
                    {
                        _serverPort = 9500;
                    }
                }
            }
            catch
            {
                // Fallback to local loopback
                _serverIp = "127.0.0.1";
                // Any failure of the registry request or its reading, including the 5-second
                // timeout, lands here and caches loopback, so later calls stop querying the
                // registry until the cache is cleared.
                _serverPort = 9500;
            }
        }

        // Round-trips a lightweight "HELO" ping to the dispatcher port to get the
        // actual worker port. Falls back to _serverPort if the ping fails.
        private int AcquireWorkerPort()
        {
            // ResolveServer runs first so _serverIp/_serverPort hold the dispatcher address that
            // the HELO probe connects to.
            ResolveServer();
            try
            {
                using (TcpClient probe = new TcpClient(_serverIp, _serverPort))
                {
                    probe.SendTimeout    = 5000;
                    probe.ReceiveTimeout = 5000;
                    using (NetworkStream s = probe.GetStream())
                    {
                        s.Write(Encoding.ASCII.GetBytes("HELO"), 0, 4);
                        s.Flush();
                        byte[] resp = new byte[5];
                        int got = 0;
                        // Expects exactly five ASCII bytes; an early close just stops the loop and
                        // parsing is attempted on what was received.
                        while (got < 5) { int n = s.Read(resp, got, 5 - got); if (n == 0) break; got += n; }
                        string raw = Encoding.ASCII.GetString(resp).Trim();
                        // A reply such as "09501" parses to 9501 and is returned. Zero, negative
                        // or unparsable replies, and any connection or timeout error caught below,
                        // fall back to the dispatcher port.
                        if (int.TryParse(raw, out int wp) && wp > 0) return wp;
                    }
                }
            }
            catch { }
            return _serverPort; // fallback — direct server port
        }

        // Serializes and uploads the cryptographic manifest to the remote ZendaNor server.
        public void UploadManifest(ShardManifest manifest)
        {
            // AcquireWorkerPort also resolves the server, so _serverIp is set before the
            // connection below uses it with the worker port.
            int workerPort = AcquireWorkerPort();
            byte[] serialized;
            using (MemoryStream ms = new MemoryStream())
            {
                // BinaryFormatter requires ShardManifest and everything it references to be
                // serializable, or Serialize throws before anything is sent.
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, manifest);
                serialized = ms.ToArray();
            }

            using (TcpClient tcp = new TcpClient(_serverIp, workerPort))
            using (NetworkStream stream = tcp.GetStream())
            {
                byte[] header = Encoding.ASCII.GetBytes("MNFT");
                stream.Write(header, 0, 4);
                // Frame is "MNFT", a 4-byte length in BitConverter byte order, then the serialized
                // bytes.
                stream.Write(BitConverter.GetBytes(serialized.Length), 0, 4);
                stream.Write(serialized, 0, serialized.Length);

                // Returns normally on any four-byte reply other than ERRR, so only an explicit
                // server error is reported.
                ReadResponse(stream);
            }
        }

        // Uploads an encrypted shard file to the remote ZendaNor server.
        public void UploadShard(string shardFilePath, string shardFileName)
        {
            int workerPort = AcquireWorkerPort();
            byte[] nameBytes = Encoding.UTF8.GetBytes(shardFileName);
            // The size is taken before the file is opened and sent ahead of the content; the
            // server relies on it to know how many bytes follow.
            long fileSize = new FileInfo(shardFilePath).Length;

            using (TcpClient tcp = new TcpClient(_serverIp, workerPort))
            {
                // OS-level TCP keep-alive: first probe after 30s idle, then every 1s
                tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // The 12-byte buffer holds three unsigned 32-bit values in order: enable flag,
                // idle time in ms, probe interval in ms.
                byte[] ka = new byte[12];
                BitConverter.GetBytes((uint)1).CopyTo(ka, 0);       // on
                BitConverter.GetBytes((uint)30000).CopyTo(ka, 4);  // 30s idle before first probe
                BitConverter.GetBytes((uint)1000).CopyTo(ka, 8);   // 1s between probes
                tcp.Client.IOControl(IOControlCode.KeepAliveValues, ka, null);

                // Timeouts apply per read or write call, not to the whole upload, so large shards
                // can take longer than five minutes overall.
                tcp.SendTimeout    = 300_000; // 5 min per-write guard
                tcp.ReceiveTimeout = 300_000;
                tcp.SendBufferSize    = 256 * 1024;
                tcp.ReceiveBufferSize = 256 * 1024;
                tcp.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, true);

                using (NetworkStream stream = tcp.GetStream())
                {
                    // 1. Write UPLD Header
                    byte[] header = Encoding.ASCII.GetBytes("UPLD");
                    stream.Write(header, 0, 4);

                    // 2. Write Shard File Name Length & Bytes
                    stream.Write(BitConverter.GetBytes(nameBytes.Length), 0, 4);
                    stream.Write(nameBytes, 0, nameBytes.Length);

                    // 3. Write Shard File Size
                    stream.Write(BitConverter.GetBytes(fileSize), 0, 8);
                    // The header is flushed before any file bytes so the server sees the name and
                    // size first.
                    stream.Flush();

                    // 4. Stream file bytes in 256 KiB chunks, flushing each one immediately
                    byte[] buffer = new byte[256 * 1024];
                    using (FileStream fs = new FileStream(shardFilePath, FileMode.Open, FileAccess.Read))
                    {
                        int read;
                        while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, read);
                            // Each chunk is written with the byte count actually read, so the last
                            // partial chunk sends no stale buffer bytes.
                            stream.Flush();
                        }
                    }

                    // After the last chunk the server's four-byte reply is awaited; ERRR becomes
                    // an exception.
                    ReadResponse(stream);
                }
            }
        }

        // Downloads an encrypted shard file from the remote ZendaNor server.
        public void DownloadShard(string shardFileName, string saveToPath)
        {
            // Downloads skip the HELO probe and talk to the resolved port directly.
            ResolveServer();
            byte[] nameBytes = Encoding.UTF8.GetBytes(shardFileName);

            using (TcpClient tcp = new TcpClient(_serverIp, _serverPort))
            using (NetworkStream stream = tcp.GetStream())
            {
                // 1. Write DNLD Header
                byte[] header = Encoding.ASCII.GetBytes("DNLD_");
                // This header is five bytes long, unlike the four-byte headers of the other
                // requests.
                stream.Write(header, 0, 5);

                // 2. Write Shard File Name Length & Bytes
                stream.Write(BitConverter.GetBytes(nameBytes.Length), 0, 4);
                stream.Write(nameBytes, 0, nameBytes.Length);

                // 3. Read Shard File Size (8 bytes)
                byte[] sizeBuf = new byte[8];
                int got = 0;
                // The 8-byte size must arrive in full; a close before then raises an IOException
                // and no file is created.
                while (got < 8) { int n = stream.Read(sizeBuf, got, 8 - got); if (n == 0) throw new System.IO.IOException("Server closed connection before sending the shard size."); got += n; }
                long fileSize = BitConverter.ToInt64(sizeBuf, 0);

                // 4. Read and save downloaded file bytes
                using (FileStream fs = new FileStream(saveToPath, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[65536];
                    long remaining = fileSize;
                    while (remaining > 0)
                    {
                        // The Math.Min result never exceeds 65536, so the cast to int is lossless.
                        // For a size of 150000 with full reads: 65536, 65536, then 18928.
                        int toRead = (int)Math.Min(buffer.Length, remaining);
                        int read = stream.Read(buffer, 0, toRead);
                        if (read == 0) throw new System.IO.IOException("Server closed connection before the shard was fully received.");
                        fs.Write(buffer, 0, read);
                        remaining -= read;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a four-byte status; only "ERRR" is acted on, followed by a 4-byte length and that
        /// many UTF-8 message bytes.
        /// </summary>
        private void ReadResponse(NetworkStream stream)
        {
            byte[] respBuf = new byte[4];
            int readBytes = 0;
            while (readBytes < 4)
            {
                int n = stream.Read(respBuf, readBytes, 4 - readBytes);
                if (n == 0) throw new System.IO.IOException("Server closed connection without sending response.");
                readBytes += n;
            }
            string response = Encoding.ASCII.GetString(respBuf).Trim();
            if (response == "ERRR")
            {
                byte[] errSizeBuf = new byte[4];
                readBytes = 0;
                while (readBytes < 4) { int n = stream.Read(errSizeBuf, readBytes, 4 - readBytes); if (n == 0) break; readBytes += n; }
                // A negative length is clamped to 0, giving an empty message. If the connection
                // closes early, the bytes read so far are used as the length.
                int errSize = Math.Max(0, BitConverter.ToInt32(errSizeBuf, 0));
                byte[] errMsg;
                using (MemoryStream errStream = new MemoryStream())
                {
                    byte[] chunk = new byte[4096];
                    int remaining = errSize;
                    while (remaining > 0)
                    {
                        int n = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                        if (n == 0) break;
                        errStream.Write(chunk, 0, n);
                        remaining -= n;
                    }
                    errMsg = errStream.ToArray();
                }
                // A truncated message is still reported, with whatever bytes arrived before the
                // connection closed.
                throw new Exception("Server error: " + Encoding.UTF8.GetString(errMsg));
            }
        }

        // Helper to extract values from simple JSON strings.
        private static string ExtractJsonString(string json, string key)
        {
            // Matches the quoted key case-insensitively and takes the first occurrence, then looks
            // for the next colon and skips spaces, but not tabs or newlines.
            string pattern = "\"" + key + "\"";
            int idx = json.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return string.Empty;

            int colonIdx = json.IndexOf(':', idx);
            if (colonIdx < 0) return string.Empty;

            int start = colonIdx + 1;
            while (start < json.Length && json[start] == ' ') start++;

            if (start >= json.Length) return string.Empty;

            // A quoted value returns the text up to the next double quote, with no handling of
            // escaped quotes.
            if (json[start] == '"')
            {
                int end = json.IndexOf('"', start + 1);
                if (end >= 0) return json.Substring(start + 1, end - start - 1);
            }
            else
            {
                int end = start;
                while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.')) end++;
                return json.Substring(start, end - start);
            }

            // Reached only when an opening quote has no closing quote.
            return string.Empty;
        }
    }
}
