/*
 * Checks ShardEngine's round trip: PrepareTransfer splits a source file into encrypted shard files
 * and a manifest in a work folder, and ReassembleTransfer, run on a new engine with only that
 * manifest, folder and password, rebuilds the file in an output folder. Other tests tamper with
 * the manifest or the shard files and check which exception each fault raises. Together they show
 * that shard hashes are checked before decryption, and that the cipher rejects wrong passwords,
 * altered bytes and shards moved to another index. Each test instance owns a unique temp root,
 * which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;
using ZendaNor.Shared;

namespace ZendaNor.Tests
{
    public class ShardEngineTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps tests running at once out of each other's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zn_shard_" + Guid.NewGuid());
        private string Work => Path.Combine(_root, "work");
        private string Output => Path.Combine(_root, "out");

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        // Half a run of repeated text, half random bytes: some shards deflate, some are kept raw.
        private string WriteSource(int size)
        {
            Directory.CreateDirectory(_root);
            var data = new byte[size];
            new Random(7).NextBytes(data);
            // i % 16 repeats the 16-character phrase across the first half, which deflates well,
            // while the random second half does not.
            for (int i = 0; i < size / 2; i++) data[i] = (byte)"ZendaNor shards "[i % 16];
            string path = Path.Combine(_root, "source.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        private ShardManifest Prepare(string source, EncryptionLevel level, string password = "secret")
        {
            var engine = new ShardEngine { DefaultShardSizeBytes = 4096 };
            return engine.PrepareTransfer(source, Work, password, level, "sender", "recipient", null, default, 2);
        }

        [Theory]
        [InlineData(EncryptionLevel.Basic)]
        [InlineData(EncryptionLevel.Medium)]
        [InlineData(EncryptionLevel.Hardcore)]
        public void PreparedTransferReassemblesToTheSameBytes(EncryptionLevel level)
        {
            // 4096 * 5 + 100 = 20580 bytes: five full shards plus a 100-byte sixth.
            string source = WriteSource(4096 * 5 + 100);
            var manifest = Prepare(source, level);

            Assert.Equal(6, manifest.TotalShards);
            // The text half covers 10290 bytes, so shards 0 and 1 deflate, while the random
            // 100-byte last shard cannot, leaving 1 to 5 compressed.
            Assert.InRange(manifest.CompressedShards, 1, 5);
            string result = new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret", 2);

            Assert.Equal(Path.Combine(Output, "source.bin"), result);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(result));
            // Reassembly must leave no *.plain files in the output folder.
            Assert.Empty(Directory.GetFiles(Output, "*.plain"));
        }

        [Fact]
        public void EmptyFileMakesOneShardAndComesBackEmpty()
        {
            Directory.CreateDirectory(_root);
            string source = Path.Combine(_root, "empty.txt");
            File.WriteAllBytes(source, new byte[0]);
            var manifest = Prepare(source, EncryptionLevel.Basic);

            // An empty source still yields one shard rather than none.
            Assert.Equal(1, manifest.TotalShards);
            string result = new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret");
            Assert.Empty(File.ReadAllBytes(result));
        }

        [Fact]
        public void FormatOneTransferIsDecryptedWhole()
        {
            string source = WriteSource(10000);
            byte[] plain = File.ReadAllBytes(source);
            var id = Guid.NewGuid();
            byte[] file;
            // Builds one continuous stream: the level byte, the session salt, the 16 bytes of the
            // transfer id, then one EncryptShard result over the whole plaintext.
            using (var session = CryptoEngine.CreateEncryptionSession("pw1", EncryptionLevel.Medium, id))
                file = new[] { (byte)EncryptionLevel.Medium }.Concat(session.Salt).Concat(id.ToByteArray())
                    .Concat(session.EncryptShard(0, 1, plain)).ToArray();

            Directory.CreateDirectory(Work);
            // The manifest carries the plaintext hash and the same transfer id that went into the
            // stream header.
            var manifest = new ShardManifest { TransferId = id, OriginalFileName = "legacy.bin", FileHashSHA256 = CryptoHelper.ComputeBytesSHA256(plain), TotalShards = 2 };
            for (int i = 0; i < 2; i++)
            {
                // The cut at byte 6000 falls inside the ciphertext, so reassembly must treat the
                // two files as one stream.
                byte[] part = i == 0 ? file.Take(6000).ToArray() : file.Skip(6000).ToArray();
                string name = "legacy_" + i + ".shard";
                File.WriteAllBytes(Path.Combine(Work, name), part);
                manifest.Shards.Add(new ShardInfo { Index = i, StoredFileName = name, SizeBytes = part.Length, ShardHashSHA256 = CryptoHelper.ComputeBytesSHA256(part).ToUpperInvariant() });
            }

            string result = new ShardEngine().ReassembleTransfer(manifest, Work, Output, "pw1");
            Assert.Equal(plain, File.ReadAllBytes(result));
        }

        [Fact]
        public void WrongPasswordFailsAsCryptographicError()
        {
            var manifest = Prepare(WriteSource(9000), EncryptionLevel.Medium);

            // A wrong password raises CryptographicException and leaves no output file under the
            // original name.
            Assert.Throws<CryptographicException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "not the password"));
            Assert.False(File.Exists(Path.Combine(Output, "source.bin")));
        }

        [Fact]
        public void AlteredShardIsCaughtByItsHashAndByTheCipher()
        {
            var manifest = Prepare(WriteSource(9000), EncryptionLevel.Basic);
            var shard = manifest.Shards[1];
            string path = Path.Combine(Work, shard.StoredFileName);
            byte[] data = File.ReadAllBytes(path);
            // Flipping one bit mid-shard first trips the stored hash, giving InvalidDataException
            // before any decryption.
            data[data.Length / 2] ^= 0x40;
            File.WriteAllBytes(path, data);

            Assert.Throws<InvalidDataException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));

            // With the hash matching the altered bytes, only the cipher's own check remains, and
            // it raises CryptographicException.
            shard.ShardHashSHA256 = CryptoHelper.ComputeBytesSHA256(data);
            Assert.Throws<CryptographicException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));
        }

        [Fact]
        public void ShardsSwappedIntoEachOthersPlaceFailDecryption()
        {
            var manifest = Prepare(WriteSource(9000), EncryptionLevel.Hardcore);
            // Swapping both names and hashes lets each shard pass its hash check at the other's
            // index, so the failure must come from decryption tying a shard to its position.
            var a = manifest.Shards[0];
            var b = manifest.Shards[1];
            (a.StoredFileName, b.StoredFileName) = (b.StoredFileName, a.StoredFileName);
            (a.ShardHashSHA256, b.ShardHashSHA256) = (b.ShardHashSHA256, a.ShardHashSHA256);

            Assert.Throws<CryptographicException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));
        }

        [Fact]
        public void MissingShardIsReported()
        {
            var manifest = Prepare(WriteSource(9000), EncryptionLevel.Basic);
            // Deleting shard 2 must surface as FileNotFoundException naming that index.
            File.Delete(Path.Combine(Work, manifest.Shards[2].StoredFileName));

            var ex = Assert.Throws<FileNotFoundException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));
            Assert.Contains("Shard 2 missing", ex.Message);
        }

        [Fact]
        public void ManifestNamesWithADirectoryAreRefused()
        {
            var manifest = Prepare(WriteSource(5000), EncryptionLevel.Basic);
            // A ".." directory part is refused in the output name, and after restoring it, in a
            // shard's stored name too.
            manifest.OriginalFileName = Path.Combine("..", "escaped.bin");
            Assert.Throws<InvalidDataException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));

            manifest.OriginalFileName = "source.bin";
            manifest.Shards[0].StoredFileName = Path.Combine("..", manifest.Shards[0].StoredFileName);
            Assert.Throws<InvalidDataException>(() => new ShardEngine().ReassembleTransfer(manifest, Work, Output, "secret"));
        }
    }
}
