using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using ZendaNor.Shared;

namespace ZendaNor.Client
{
    /// <summary>
    /// This client's own ZendaNor server: the receiving end of TransferClient's protocol.
    ///   HELO           answers the worker port (this one), five ASCII characters.
    ///   OFFR           asks OnOfferReceived and answers ACCP or REJC.
    ///   MNFT / UPLD    store the manifest and the shards of an accepted offer; the answer is four
    ///                  bytes, or ERRR with a length-prefixed message.
    ///   DNLD_          sends back a shard it holds: its 8-byte size, then its bytes.
    /// When a transfer's shards are all in, it is reassembled into the download folder.
    /// Every connection gets its own thread, so shards can be uploaded in parallel.
    /// </summary>
    public class PeerReceiver
    {
        public class TransferOffer
        {
            public string SenderName { get; set; }
            public string FileName { get; set; }
            public long FileSizeBytes { get; set; }
            public bool PasswordProtected { get; set; }
        }

        private sealed class IncomingTransfer
        {
            public TransferOffer Offer;
            public string Password;
            public ShardManifest Manifest;
            public readonly HashSet<string> Received = new HashSet<string>();
        }

        private readonly int _requestedPort;
        private readonly string _defaultPassword;
        private readonly string _downloadDirectory;
        private readonly int _decryptionThreads;
        // Shards are held here until Stop, so DNLD_ can send them back.
        private readonly string _shardDirectory = Path.Combine(Path.GetTempPath(), "ZendaNor_rx_" + Guid.NewGuid());
        private readonly object _gate = new object();
        private readonly List<IncomingTransfer> _awaitingManifest = new List<IncomingTransfer>();
        private readonly Dictionary<string, IncomingTransfer> _byShardName = new Dictionary<string, IncomingTransfer>();
        private TcpListener _tcp;
        private string _nextTransferPassword;
        private volatile bool _running;

        public int Port { get; private set; }
        public Func<TransferOffer, bool> OnOfferReceived { get; set; }
        public event Action<string, ShardManifest> TransferCompleted;
        public event Action<string> ErrorOccurred;

        // decryptionThreads 0 means every processor, as ShardEngine takes it.
        public PeerReceiver(int port, string defaultPassword, string downloadDirectory, int decryptionThreads)
        {
            _requestedPort = port;
            _defaultPassword = defaultPassword;
            _downloadDirectory = downloadDirectory;
            _decryptionThreads = decryptionThreads;
        }

        // Throws SocketException when the port is taken; port 0 lets the system choose.
        public void Start()
        {
            _tcp = new TcpListener(IPAddress.Any, _requestedPort);
            _tcp.Start();
            Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
            Directory.CreateDirectory(_shardDirectory);
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "peer-receiver" }.Start();
        }

        public void Stop()
        {
            _running = false;
            _tcp?.Stop();
            try { if (Directory.Exists(_shardDirectory)) Directory.Delete(_shardDirectory, true); }
            catch (IOException) { }
        }

        // The password the user typed for a protected offer; used by the next protected offer
        // accepted.
        public void SetNextTransferPassword(string password)
        {
            _nextTransferPassword = password;
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try { client = _tcp.AcceptTcpClient(); }
                catch (Exception) when (!_running) { return; }
                catch (SocketException) { continue; }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "peer-connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    switch (Encoding.ASCII.GetString(ReadExact(s, 4)))
                    {
                        case "HELO": Write(s, Encoding.ASCII.GetBytes(Port.ToString().PadRight(5))); break;
                        case "OFFR": ServeOffer(s); break;
                        case "MNFT": ServeManifest(s); break;
                        case "UPLD": ServeUpload(s); break;
                        case "DNLD": if (ReadExact(s, 1)[0] == (byte)'_') ServeDownload(s); break;
                    }
                }
                catch (IOException) { /* the peer went away mid-request */ }
            }
        }

        private void ServeOffer(NetworkStream s)
        {
            var offer = new TransferOffer
            {
                SenderName = ReadString(s),
                FileName = ReadString(s),
                FileSizeBytes = BitConverter.ToInt64(ReadExact(s, 8), 0),
                PasswordProtected = ReadExact(s, 1)[0] != 0,
            };
            Func<TransferOffer, bool> ask = OnOfferReceived;
            bool accepted = ask != null && ask(offer);
            if (accepted)
            {
                string typed = offer.PasswordProtected ? Interlocked.Exchange(ref _nextTransferPassword, null) : null;
                lock (_gate)
                    _awaitingManifest.Add(new IncomingTransfer { Offer = offer, Password = typed ?? _defaultPassword });
            }
            Write(s, Encoding.ASCII.GetBytes(accepted ? "ACCP" : "REJC"));
        }

        private void ServeManifest(NetworkStream s)
        {
            byte[] data = ReadExact(s, ReadLength(s));
            ShardManifest manifest;
            using (var ms = new MemoryStream(data))
                manifest = (ShardManifest)new BinaryFormatter().Deserialize(ms);

            string error = null;
            lock (_gate)
            {
                IncomingTransfer t = _awaitingManifest.Find(a => a.Offer.FileName == manifest.OriginalFileName);
                if (t == null)
                    error = "Nobody accepted a transfer of \"" + manifest.OriginalFileName + "\".";
                else if (manifest.Shards.Exists(sh => !IsBareFileName(sh.StoredFileName) || _byShardName.ContainsKey(sh.StoredFileName)))
                    error = "The manifest names a shard that is not a plain, new file name.";
                else
                {
                    _awaitingManifest.Remove(t);
                    t.Manifest = manifest;
                    foreach (ShardInfo shard in manifest.Shards)
                        _byShardName[shard.StoredFileName] = t;
                }
            }
            if (error != null) WriteError(s, error);
            else Write(s, Encoding.ASCII.GetBytes("OKAY"));
        }

        private void ServeUpload(NetworkStream s)
        {
            string name = ReadString(s);
            long size = BitConverter.ToInt64(ReadExact(s, 8), 0);
            IncomingTransfer t;
            lock (_gate)
                _byShardName.TryGetValue(name, out t);

            if (t == null)
            {
                // The body is read even when refused, so the sender gets to read the answer.
                Copy(s, Stream.Null, size);
                WriteError(s, "Shard \"" + name + "\" belongs to no accepted transfer.");
                return;
            }
            using (var fs = new FileStream(Path.Combine(_shardDirectory, name), FileMode.Create, FileAccess.Write))
                Copy(s, fs, size);

            bool complete;
            lock (_gate)
                complete = t.Received.Add(name) && t.Received.Count == t.Manifest.Shards.Count;
            Write(s, Encoding.ASCII.GetBytes("OKAY"));
            if (complete)
                Reassemble(t);
        }

        private void Reassemble(IncomingTransfer t)
        {
            try
            {
                string path = new ShardEngine().ReassembleTransfer(t.Manifest, _shardDirectory, _downloadDirectory, t.Password, _decryptionThreads);
                TransferCompleted?.Invoke(path, t.Manifest);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(ex.Message);
            }
        }

        private void ServeDownload(NetworkStream s)
        {
            string name = ReadString(s);
            bool held;
            lock (_gate)
                held = _byShardName.TryGetValue(name, out IncomingTransfer t) && t.Received.Contains(name);
            if (!held)
            {
                WriteError(s, "No shard named \"" + name + "\" is held here.");
                return;
            }
            byte[] data = File.ReadAllBytes(Path.Combine(_shardDirectory, name));
            Write(s, BitConverter.GetBytes((long)data.Length));
            Write(s, data);
        }

        private static bool IsBareFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal);
        }

        private static void WriteError(Stream s, string message)
        {
            byte[] msg = Encoding.UTF8.GetBytes(message);
            Write(s, Encoding.ASCII.GetBytes("ERRR"));
            Write(s, BitConverter.GetBytes(msg.Length));
            Write(s, msg);
        }

        private static void Write(Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        private static int ReadLength(Stream s)
        {
            int length = BitConverter.ToInt32(ReadExact(s, 4), 0);
            if (length < 0) throw new IOException("Negative length in request.");
            return length;
        }

        private static string ReadString(Stream s)
        {
            return Encoding.UTF8.GetString(ReadExact(s, ReadLength(s)));
        }

        private static byte[] ReadExact(Stream s, int count)
        {
            var buf = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n == 0) throw new IOException("Connection closed mid-request.");
                got += n;
            }
            return buf;
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            var buffer = new byte[256 * 1024];
            while (count > 0)
            {
                int n = from.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (n == 0) throw new IOException("Connection closed before the shard was fully received.");
                to.Write(buffer, 0, n);
                count -= n;
            }
        }
    }
}
