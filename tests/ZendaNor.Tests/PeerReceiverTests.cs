/*
 * Drives TransferClient against a PeerReceiver on a loopback port along the path MainForm takes.
 * RequestTransfer sends an offer that the receiver's OnOfferReceived callback accepts or declines.
 * Send then uploads the manifest and shards, and the receiver reports one outcome through
 * TransferCompleted or ErrorOccurred. xUnit builds a new instance for each test, so every test
 * gets its own receiver, client and temp folder, and Dispose stops the receiver and deletes the
 * folder. One test swaps the receiver for a raw TcpListener to feed DownloadShard a split reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZendaNor.Client;
using ZendaNor.Shared;

namespace ZendaNor.Tests
{
    // TransferClient, as MainForm drives it, against PeerReceiver on loopback.
    public class PeerReceiverTests : IDisposable
    {
        /// <summary>
        /// The receiver is built with this password and unprotected sends encrypt with it too, so
        /// both sides agree when nobody typed a password.
        /// </summary>
        private const string NoPassword = "ZendaNorDefault_NoPassword_v1";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zn_rx_" + Guid.NewGuid());
        private readonly PeerReceiver _receiver;
        private readonly TransferClient _client = new TransferClient(new ClientConfig());
        /// <summary>
        /// Holds the first outcome the receiver reports; TrySetResult ignores any later event
        /// instead of throwing.
        /// </summary>
        private readonly TaskCompletionSource<string> _outcome = new TaskCompletionSource<string>();

        public PeerReceiverTests()
        {
            // Port 0 lets the system pick a free port, which is read back from Port after Start.
            _receiver = new PeerReceiver(0, NoPassword, Path.Combine(_root, "downloads"), 2);
            _receiver.TransferCompleted += (path, manifest) => _outcome.TrySetResult(path);
            // Errors share the success string with an "error: " prefix, so a test tells the
            // outcomes apart by text alone.
            _receiver.ErrorOccurred += msg => _outcome.TrySetResult("error: " + msg);
            _receiver.Start();
            _client.SetPeerEndpoint("127.0.0.1", _receiver.Port);
        }

        public void Dispose()
        {
            _receiver.Stop();
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        private string Source()
        {
            Directory.CreateDirectory(_root);
            var data = new byte[20000];
            new Random(3).NextBytes(data);
            string path = Path.Combine(_root, "photo.jpg");
            File.WriteAllBytes(path, data);
            return path;
        }

        // The send half of MainForm.BtnSend_Click after the offer was accepted.
        private ShardManifest Send(string source, string password)
        {
            string work = Path.Combine(_root, "work");
            // With 4096-byte shards the 20000-byte source makes ceil(20000 / 4096) = 5 shards, so
            // the Shards[3] used later exists.
            var manifest = new ShardEngine { DefaultShardSizeBytes = 4096 }.PrepareTransfer(source, work, password, EncryptionLevel.Medium, "me", "you", null, default, 2);
            // The manifest goes first, then up to three shards upload at once, so the receiver
            // must take them in any order.
            _client.UploadManifest(manifest);
            Parallel.ForEach(manifest.Shards, new ParallelOptions { MaxDegreeOfParallelism = 3 },
                shard => _client.UploadShard(Path.Combine(work, shard.StoredFileName), shard.StoredFileName));
            return manifest;
        }

        private string Outcome()
        {
            // Wait returns false after 30 seconds with no event, failing the test with this
            // message instead of hanging.
            Assert.True(_outcome.Task.Wait(30000), "the receiver reported nothing");
            return _outcome.Task.Result;
        }

        [Fact]
        public void AcceptedFileArrivesWholeAndItsShardsCanBeDownloaded()
        {
            PeerReceiver.TransferOffer seen = null;
            // The asserts right after RequestTransfer rely on this callback having run before the
            // reply came back.
            _receiver.OnOfferReceived = offer => { seen = offer; return true; };
            string source = Source();

            Assert.True(_client.RequestTransfer("alice", "photo.jpg", 20000, false));
            Assert.Equal("alice", seen.SenderName);
            Assert.Equal("photo.jpg", seen.FileName);
            Assert.Equal(20000, seen.FileSizeBytes);
            Assert.False(seen.PasswordProtected);

            ShardManifest manifest = Send(source, NoPassword);
            string received = Outcome();
            Assert.Equal(Path.Combine(_root, "downloads", "photo.jpg"), received);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(received));

            string back = Path.Combine(_root, "back.shard");
            // Shards stay on the receiver after reassembly: the fourth downloads byte for byte the
            // same as the sender's copy in the work folder.
            _client.DownloadShard(manifest.Shards[3].StoredFileName, back);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "work", manifest.Shards[3].StoredFileName)), File.ReadAllBytes(back));
        }

        [Fact]
        public void DeclinedOrUnknownTransfersAreRefused()
        {
            _receiver.OnOfferReceived = offer => false;
            string source = Source();

            // Declining makes RequestTransfer return false, and Send then fails with the exact
            // server error below.
            Assert.False(_client.RequestTransfer("alice", "photo.jpg", 20000, false));
            var ex = Assert.ThrowsAny<Exception>(() => Send(source, NoPassword));
            Assert.Equal("Server error: Nobody accepted a transfer of \"photo.jpg\".", ex.Message);

            string shard = Path.Combine(_root, "stray.shard");
            // A 300000-byte shard under a name no accepted transfer expects is rejected on upload,
            // and asking for it back throws IOException.
            File.WriteAllBytes(shard, new byte[300000]);
            ex = Assert.ThrowsAny<Exception>(() => _client.UploadShard(shard, "stray.shard"));
            Assert.Contains("belongs to no accepted transfer", ex.Message);
            Assert.Throws<IOException>(() => _client.DownloadShard("stray.shard", Path.Combine(_root, "x")));
        }

        [Theory]
        [InlineData("right horse", true)]
        [InlineData("wrong horse", false)]
        public void ProtectedTransferUsesThePasswordTypedAtTheOffer(string typed, bool arrives)
        {
            // The sender always encrypts with "right horse", so only the password set here decides
            // whether a file or a decryption error comes out.
            _receiver.OnOfferReceived = offer =>
            {
                Assert.True(offer.PasswordProtected);
                _receiver.SetNextTransferPassword(typed);
                return true;
            };
            string source = Source();

            Assert.True(_client.RequestTransfer("alice", "photo.jpg", 20000, true));
            Send(source, "right horse");

            string outcome = Outcome();
            if (arrives)
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(outcome));
            else
                Assert.StartsWith("error: Decryption failed", outcome);
        }

        [Fact]
        public void ShardSizeArrivingInTwoPiecesIsReadWhole()
        {
            var data = new byte[70000];
            new Random(5).NextBytes(data);
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Task.Run(() =>
            {
                using (TcpClient peer = server.AcceptTcpClient())
                using (NetworkStream s = peer.GetStream())
                {
                    // "DNLD_", the name's length, "a.shard"
                    for (int got = 0; got < 16; ) got += s.Read(new byte[16], 0, 16 - got);
                    // 5 bytes of "DNLD_", a 4-byte length and 7 bytes of "a.shard" make the 16
                    // request bytes drained above.
                    byte[] size = BitConverter.GetBytes((long)data.Length);
                    // One size byte is flushed, then a 300 ms pause before the other seven, so the
                    // client must keep reading until all 8 bytes arrive before the 70000 data
                    // bytes.
                    s.Write(size, 0, 1);
                    s.Flush();
                    Thread.Sleep(300);
                    s.Write(size, 1, 7);
                    s.Write(data, 0, data.Length);
                }
            });
            var client = new TransferClient(new ClientConfig { ServerIp = "127.0.0.1", ServerPort = ((IPEndPoint)server.LocalEndpoint).Port });
            string saved = Path.Combine(_root, "split.shard");
            Directory.CreateDirectory(_root);

            client.DownloadShard("a.shard", saved);
            server.Stop();
            Assert.Equal(data, File.ReadAllBytes(saved));
        }

        [Fact]
        public void TakenPortThrowsSocketException()
        {
            // A second receiver on the port the first already holds must fail in Start, not in the
            // constructor.
            var second = new PeerReceiver(_receiver.Port, NoPassword, _root, 0);
            Assert.Throws<SocketException>(() => second.Start());
        }

        [Fact]
        public void WithNoServerIpTheRegistryNamesTheReceiver()
        {
            var tests = new DirectoryClientTests();
            try
            {
                DirectoryClient dir = tests.SignedIn("alice", "Alice");
                dir.SetListenPort(_receiver.Port);
                _receiver.OnOfferReceived = offer => true;
                // This client gets no endpoint of its own, only an empty ServerIp and the registry
                // URL, so an accepted offer shows the receiver was found through the registry.
                var viaRegistry = new TransferClient(new ClientConfig { ServerIp = "", RegistryUrl = tests.Url });

                Assert.True(viaRegistry.RequestTransfer("bob", "photo.jpg", 1, false));
            }
            finally { tests.Dispose(); }
        }
    }
}
