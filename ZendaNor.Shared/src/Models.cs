using System;
using System.Collections.Generic;

namespace ZendaNor.Shared
{
    /// <summary>
    /// Available cipher choices.
    /// </summary>
    public enum CipherAlgorithm
    {
        Aes256Gcm = 1,
        ChaCha20Poly1305 = 2,
        Serpent256Gcm = 3,
        Twofish256Gcm = 4,
    }

    public enum EncryptionLevel
    {
        Basic = 1,
        Medium = 2,
        Hardcore = 3
    }

    /// <summary>
    /// Describes a transfer as a set of encrypted shards plus integrity
    /// metadata.
    /// </summary>
    [Serializable]
    public class ShardManifest
    {
        /// <summary>
        /// A new id is made for each manifest; it names the shard files and is passed to the crypto
        /// session, so reassembly must use the sender's value.
        /// </summary>
        public Guid TransferId { get; set; } = Guid.NewGuid();
        public string OriginalFileName { get; set; }
        public long OriginalFileSizeBytes { get; set; }
        public int TotalShards { get; set; }
        public string FileHashSHA256 { get; set; }
        public EncryptionLevel Level { get; set; } = EncryptionLevel.Basic;

        /// <summary>
        /// Encryption format version. 1 = single whole-file ciphertext split
        /// into shards, 2 = per-shard independent encryption so shards can be
        /// processed in parallel, 3 = format 2 with a flag byte in each shard
        /// payload and optional per-shard deflate compression.
        /// </summary>
        public int CryptoFormatVersion { get; set; } = 1;

        public List<ShardInfo> Shards { get; set; } = new List<ShardInfo>();
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Null for format 1 manifests; required from format 2 on.
        /// </summary>
        public string SaltBase64 { get; set; }
        public string SenderClientId { get; set; }
        public string RecipientClientId { get; set; }

        /// <summary>
        /// Plaintext bytes per shard.
        /// </summary>
        public long PlaintextShardSizeBytes { get; set; }

        /// <summary>
        /// Number of shards whose plaintext was stored in deflated form.
        /// Shards kept raw still count toward TotalShards but not toward this
        /// number.
        /// </summary>
        public int CompressedShards { get; set; }
    }

    [Serializable]
    public class ShardInfo
    {
        public int Index { get; set; }
        public string StoredFileName { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Hex SHA-256 of the encrypted shard file; it is compared without regard to case.
        /// </summary>
        public string ShardHashSHA256 { get; set; }
    }

    /// <summary>
    /// Snapshot of how far along the sender-side prepare pipeline is, so an
    /// embedding app can drive its own progress UI.
    /// </summary>
    public sealed class PrepareProgress
    {
        public PreparePhase Phase { get; set; }
        /// <summary>
        /// Whole percent, rounded down from ShardsDone / ShardsTotal; it reaches 100 in the final
        /// report.
        /// </summary>
        public int Percent { get; set; }
        public int ShardsDone { get; set; }
        public int ShardsTotal { get; set; }
    }

    public enum PreparePhase
    {
        Hashing,
        Encrypting,
        Sharding
    }
}
