using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ZendaNor.Shared
{
    /// <summary>
    /// Splits a file into encrypted shards and produces a manifest, and
    /// reassembles the original file from the shards, the manifest and the
    /// password.
    ///
    /// Three on-disk formats coexist:
    ///   * Version 1 (legacy): the whole file is one ciphertext, split into
    ///     shards; reassembly concatenates the shards and decrypts them.
    ///   * Version 2: each shard is encrypted independently, so shards can be
    ///     encrypted and decrypted in parallel.
    ///   * Version 3: format 2 with a one-byte flag at the start of every
    ///     plaintext payload telling whether the rest is the raw shard body or
    ///     a deflate-compressed form of it.
    /// </summary>
    public class ShardEngine
    {
        /// <summary>
        /// Default plaintext shard size: 4 MB per shard.
        /// </summary>
        public long DefaultShardSizeBytes { get; set; } = 4L * 1024 * 1024; // 4 MB plaintext per shard

        /// <summary>
        /// Compression flag stored as the first byte of each plaintext shard
        /// payload when CryptoFormatVersion >= 3. 0x00 means the bytes that
        /// follow are the original shard body; 0x01 means the rest is a
        /// raw-deflate stream that must be decompressed before the original
        /// body can be written.
        /// </summary>
        private const byte ShardFlagRaw = 0x00;
        private const byte ShardFlagDeflate = 0x01;

        /// <summary>
        /// If a deflate pass shrinks a plaintext shard by less than 5% we
        /// keep the original bytes (marked with ShardFlagRaw).
        /// </summary>
        private const double CompressionKeepRatio = 0.95;

        /// <summary>
        /// Splits a plaintext source file into encrypted shards. The per-shard
        /// encryption runs in parallel across
        /// <paramref name="encryptionThreads"/> workers (defaults to
        /// Environment.ProcessorCount). Each shard is encrypted independently
        /// by index, so the order in which workers finish has no effect on
        /// correctness.
        /// </summary>
        public ShardManifest PrepareTransfer(
            string sourceFilePath,
            string workingDirectory,
            string password,
            EncryptionLevel level,
            string senderClientId,
            string recipientClientId,
            Action<PrepareProgress> onProgress = null,
            CancellationToken cancellationToken = default(CancellationToken),
            int encryptionThreads = 0)
        {
            if (!File.Exists(sourceFilePath))
                throw new FileNotFoundException("Source file not found.", sourceFilePath);

            Directory.CreateDirectory(workingDirectory);

            long shardSize = DefaultShardSizeBytes;
            long fileSize = new FileInfo(sourceFilePath).Length;
            // Ceiling division: a 10 MB file with 4 MB shards gives (10 + 4 - 1) / 4 = 3 shards,
            // the last holding 2 MB. An empty file gives 0, raised to 1 so it matches the single
            // empty chunk ReadPlaintextShards yields.
            int totalShards = (int)((fileSize + shardSize - 1) / shardSize);
            if (totalShards < 1)
                totalShards = 1;

            // Zero or a negative value means "use every processor"; the floor of 1 keeps
            // MaxDegreeOfParallelism valid, since ParallelOptions rejects 0.
            int workerCount = encryptionThreads > 0 ? encryptionThreads : Environment.ProcessorCount;
            if (workerCount < 1)
                workerCount = 1;

            var manifest = new ShardManifest
            {
                SenderClientId = senderClientId,
                RecipientClientId = recipientClientId,
                OriginalFileName = Path.GetFileName(sourceFilePath),
                OriginalFileSizeBytes = fileSize,
                Level = level,
                CryptoFormatVersion = 3, // per-shard deflate (when beneficial) + parallel encryption
                PlaintextShardSizeBytes = shardSize,
                TotalShards = totalShards,
            };

            onProgress?.Invoke(new PrepareProgress
            {
                Phase = PreparePhase.Hashing,
                Percent = 0,
                ShardsTotal = totalShards,
            });

            // Pre-sized array indexed by shard index so the manifest preserves
            // original order whatever order the workers finish in.
            var shardInfos = new ShardInfo[totalShards];
            int completed = 0;
            int compressedCount = 0;

            // The session is keyed to the transfer id and derives its salt, which must be written
            // to the manifest; reassembly cannot derive the key without it.
            using (var session = CryptoEngine.CreateEncryptionSession(password, level, manifest.TransferId))
            {
                manifest.SaltBase64 = Convert.ToBase64String(session.Salt);

                // The hash and the input stream are used from inside the partitioner's enumerator,
                // so both must outlive the whole parallel loop.
                using (var sha = SHA256.Create())
                using (var input = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                {
                    var parallelOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = workerCount,
                        CancellationToken = cancellationToken,
                    };

                    // EnumerablePartitionerOptions.NoBuffering makes
                    // Parallel.ForEach pull one chunk at a time as each
                    // worker becomes free, instead of reading ahead. The
                    // enumerable hashes the file plaintext exactly once and
                    // in order, even with MaxDegreeOfParallelism > 1.
                    var partitioner = Partitioner.Create(
                        ReadPlaintextShards(input, shardSize, sha),
                        EnumerablePartitionerOptions.NoBuffering);

                    try
                    {
                        // Workers run in any order and write only to their own slot of shardInfos,
                        // so the array needs no lock; the counters go through Interlocked.
                        Parallel.ForEach(partitioner, parallelOptions, chunk =>
                        {
                            bool wasCompressed = EncryptOneShard(
                                session,
                                manifest.TransferId,
                                chunk.Index,
                                totalShards,
                                chunk.Data,
                                workingDirectory,
                                shardInfos);
                            if (wasCompressed)
                                Interlocked.Increment(ref compressedCount);

                            // done comes from the increment itself, so each progress report
                            // carries a distinct count even when callbacks overlap; reports may
                            // still arrive out of order, and onProgress must tolerate calls from
                            // several threads.
                            int done = Interlocked.Increment(ref completed);
                            onProgress?.Invoke(new PrepareProgress
                            {
                                Phase = PreparePhase.Encrypting,
                                Percent = (int)((double)done / totalShards * 100.0),
                                ShardsDone = done,
                                ShardsTotal = totalShards,
                            });
                        });
                    }
                    catch (AggregateException aggEx)
                    {
                        // Surface a crypto or I/O error unambiguously rather
                        // than wrapping it in AggregateException, which only
                        // some callers know how to unwrap.
                        throw UnwrapParallelError(aggEx);
                    }

                    // Finalised only after the loop, because the enumerator feeds the hash block
                    // by block as shards are read; finalising earlier would leave out unread
                    // bytes.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    manifest.FileHashSHA256 = ToHex(sha.Hash);
                }
            }

            var list = new List<ShardInfo>(totalShards);
            // Each slot is filled by exactly one worker; a null left here means a shard index was
            // never enumerated or written, and the manifest would be incomplete.
            for (int i = 0; i < totalShards; i++)
            {
                if (shardInfos[i] == null)
                    throw new IOException("Internal error: shard " + i + " was not produced.");
                list.Add(shardInfos[i]);
            }
            manifest.Shards = list;
            // Set after the loop so it reflects every worker's increment.
            manifest.CompressedShards = compressedCount;

            onProgress?.Invoke(new PrepareProgress
            {
                Phase = PreparePhase.Encrypting,
                Percent = 100,
                ShardsDone = totalShards,
                ShardsTotal = totalShards,
            });

            return manifest;
        }

        /// <summary>
        /// A single plaintext shard paired with its index.
        /// </summary>
        private sealed class ShardChunk
        {
            public int Index;
            /// <summary>
            /// Length == the actual number of bytes read for this shard
            /// (usually shardSize; smaller for the final shard).
            /// </summary>
            public byte[] Data;
        }

        /// <summary>
        /// Streams the plaintext file, folding every byte into the whole-file
        /// SHA-256 as soon as it is read, and yielding one ShardChunk per
        /// shard-size block.
        /// </summary>
        private static IEnumerable<ShardChunk> ReadPlaintextShards(
            Stream input,
            long shardSize,
            SHA256 sha)
        {
            // One reusable read buffer; every chunk gets its own right-sized copy, because workers
            // keep and later clear their Data while reading continues.
            var buffer = new byte[shardSize];
            int index = 0;
            int read;
            // ReadFull returns fewer than shardSize bytes only at end of file, so every shard
            // except the last has exactly shardSize plaintext bytes.
            while ((read = ReadFull(input, buffer, (int)shardSize)) > 0)
            {
                // Hashing happens here, on the enumerating thread in file order, so the whole-file
                // hash is correct whatever order the workers encrypt in.
                sha.TransformBlock(buffer, 0, read, null, 0);
                var copy = new byte[read];
                Array.Copy(buffer, copy, read);
                yield return new ShardChunk { Index = index++, Data = copy };
            }

            // Empty file: still produce one shard so the manifest always
            // lists at least one.
            if (index == 0)
                yield return new ShardChunk { Index = 0, Data = new byte[0] };
        }

        /// <summary>
        /// Wraps the plaintext shard with its flag-byte payload prefix
        /// (CryptoFormatVersion >= 3), then encrypts with the session and
        /// records the stored shard's metadata.
        ///
        /// Format 3 payload layout (all inside one encrypted blob):
        ///   byte 0:    ShardFlagRaw (0x00) or ShardFlagDeflate (0x01)
        ///   bytes 1..: the original shard body, verbatim (raw), or a
        ///              raw-deflate-encoded version of it.
        /// </summary>
        private static bool EncryptOneShard(
            CryptoEngine.ShardCryptoSession session,
            Guid transferId,
            int index,
            int totalShards,
            byte[] plain,
            string workingDirectory,
            ShardInfo[] shardInfos)
        {
            // Only accept the compressed form when it shrinks the shard to
            // at most CompressionKeepRatio of its size.
            var deflated = TryCompressShard(plain);
            bool wasCompressed = deflated != null;
            var toEncrypt = wasCompressed ? deflated : plain;
            // The flag byte is always present in format 3, even for an empty shard, so the
            // decrypted payload is never shorter than one byte.
            var payload = new byte[1 + toEncrypt.Length];
            payload[0] = wasCompressed ? ShardFlagDeflate : ShardFlagRaw;
            Array.Copy(toEncrypt, 0, payload, 1, toEncrypt.Length);

            // Index and total shard count go into the encryption; reassembly passes the same pair,
            // and a mismatched pair fails decryption.
            var blob = session.EncryptShard(index, totalShards, payload);

            // D6 zero-padding makes names sort in shard order up to 999,999 shards, for example
            // index 42 becomes "<guid>_000042.shard".
            string storedName = transferId + "_" + index.ToString("D6") + ".shard";
            File.WriteAllBytes(Path.Combine(workingDirectory, storedName), blob);

            // The hash covers the encrypted blob as written, so the receiver can check a shard
            // before decrypting it.
            shardInfos[index] = new ShardInfo
            {
                Index = index,
                StoredFileName = storedName,
                SizeBytes = blob.Length,
                ShardHashSHA256 = CryptoHelper.ComputeBytesSHA256(blob),
            };

            // Scrub plaintext, the flag-prefixed payload and the compressed
            // copy out of managed memory.
            if (plain.Length > 0)
                Array.Clear(plain, 0, plain.Length);
            Array.Clear(payload, 0, payload.Length);
            if (wasCompressed)
                Array.Clear(deflated, 0, deflated.Length);

            return wasCompressed;
        }

        /// <summary>
        /// Raw deflate (no zlib/gzip header). Returns null if the compressed
        /// output is larger than CompressionKeepRatio of the original. Uses
        /// CompressionLevel.Fastest because this runs on every plaintext
        /// shard of every transfer.
        /// </summary>
        private static byte[] TryCompressShard(byte[] plain)
        {
            if (plain == null || plain.Length == 0)
                return null;

            using (var outMs = new MemoryStream())
            {
                // leaveOpen=true so the MemoryStream can still be read after
                // disposing the deflater has flushed its final block.
                using (var deflate = new DeflateStream(outMs, CompressionLevel.Fastest, leaveOpen: true))
                {
                    deflate.Write(plain, 0, plain.Length);
                }

                // For a 4,194,304-byte shard the limit is 3,984,588.8 bytes; anything larger is
                // stored raw, so incompressible data grows by only the flag byte.
                if (outMs.Length <= plain.Length * CompressionKeepRatio)
                    return outMs.ToArray();
                return null;
            }
        }

        /// <summary>
        /// Inverse of EncryptOneShard's payload-building step. For format
        /// >= 3 shards, the first byte of the decrypted payload tells us
        /// whether the remaining bytes are the ShardFlagRaw original body or
        /// a raw-deflate stream that must be decompressed back to the
        /// original first. For format 1/2 shards the payload IS the original
        /// body and is returned unchanged.
        /// </summary>
        private static byte[] UnwrapShardPayload(byte[] payload, int formatVersion, int shardIndex)
        {
            // Format 1 and 2 payloads have no flag byte and are returned as they are.
            if (formatVersion < 3)
                return payload;

            if (payload.Length < 1)
                throw new InvalidDataException("Shard " + shardIndex +
                    " payload is empty - corrupt transfer.");

            byte flag = payload[0];
            if (flag == ShardFlagRaw)
            {
                // Strip the flag byte.
                var raw = new byte[payload.Length - 1];
                Array.Copy(payload, 1, raw, 0, raw.Length);
                return raw;
            }

            if (flag == ShardFlagDeflate)
            {
                // Decompress everything after the flag byte.
                using (var compressed = new MemoryStream(payload, 1, payload.Length - 1, writable: false))
                using (var inflate = new DeflateStream(compressed, CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    inflate.CopyTo(outMs, 65536);
                    return outMs.ToArray();
                }
            }

            throw new InvalidDataException("Shard " + shardIndex +
                " has unknown payload flag 0x" + flag.ToString("X2") +
                " - corrupt transfer.");
        }

        /// <summary>
        /// Reassembles shards back into the original file. Shards are re-checked
        /// against the manifest hashes before they are ever handed to the
        /// cipher, so a missing or tampered shard fails loudly instead of
        /// producing garbage.
        /// </summary>
        public string ReassembleTransfer(
            ShardManifest manifest,
            string shardsDirectory,
            string outputDirectory,
            string password,
            int decryptionThreads = 0)
        {
            Directory.CreateDirectory(outputDirectory);

            // Formats 2 and 3 share the per-shard path; UnwrapShardPayload handles the difference
            // in the flag byte.
            if (manifest.CryptoFormatVersion >= 2)
                return ReassembleParallel(manifest, shardsDirectory, outputDirectory, password, decryptionThreads);

            return ReassembleLegacy(manifest, shardsDirectory, outputDirectory, password);
        }

        private string ReassembleParallel(
            ShardManifest manifest,
            string shardsDirectory,
            string outputDirectory,
            string password,
            int decryptionThreads)
        {
            int workerCount = decryptionThreads > 0 ? decryptionThreads : Environment.ProcessorCount;
            if (workerCount < 1)
                workerCount = 1;

            // Formats 2 and 3 store the salt in the manifest; format 1 does not, so this check
            // sits only on the parallel path.
            if (string.IsNullOrEmpty(manifest.SaltBase64))
                throw new InvalidDataException("Manifest is missing the crypto salt required for a version-2 transfer.");

            var salt = Convert.FromBase64String(manifest.SaltBase64);
            // Manifest names are validated as bare file names so a manifest cannot direct writes
            // or reads outside the given directories.
            string outputPath = Path.Combine(outputDirectory, RequireBareFileName(manifest.OriginalFileName, "Original file name"));
            // Shard index -> temp path, so the final ordered concat knows
            // which temp file to read for each index.
            var tempByIndex = new ConcurrentDictionary<int, string>();

            try
            {
                using (var session = CryptoEngine.CreateDecryptionSession(password, manifest.Level, manifest.TransferId, salt))
                {
                    var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = workerCount };

                    try
                    {
                        Parallel.ForEach(manifest.Shards, parallelOptions, shard =>
                        {
                            // Each shard's name is checked before it is used in a path, for the
                            // same reason as the output name.
                            string shardPath = Path.Combine(shardsDirectory, RequireBareFileName(shard.StoredFileName, "Shard file name"));
                            if (!File.Exists(shardPath))
                                throw new FileNotFoundException(string.Format(
                                    "Shard {0} missing: {1}", shard.Index, shard.StoredFileName));

                            byte[] shardData = File.ReadAllBytes(shardPath);
                            string actual = CryptoHelper.ComputeBytesSHA256(shardData);
                            // The hash is compared before any decryption, so a replaced or corrupt
                            // shard is rejected without calling the cipher.
                            if (!string.Equals(actual, shard.ShardHashSHA256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException(string.Format(
                                    "Shard {0} hash mismatch — possible corruption or tampering.", shard.Index));

                            byte[] rawPayload = session.DecryptShard(shard.Index, manifest.TotalShards, shardData);
                            byte[] plain = UnwrapShardPayload(rawPayload, manifest.CryptoFormatVersion, shard.Index);

                            // Decrypted shards go to temp files rather than memory, so only the
                            // shards in flight are held in RAM at once.
                            string tempPath = Path.Combine(outputDirectory, shard.StoredFileName + ".plain");
                            File.WriteAllBytes(tempPath, plain);
                            tempByIndex[shard.Index] = tempPath;

                            // Wipe intermediate buffers (raw payload + unpacked
                            // plain) out of managed memory. plain is the same
                            // array as rawPayload when formatVersion < 3.
                            if (!ReferenceEquals(plain, rawPayload))
                                Array.Clear(rawPayload, 0, rawPayload.Length);
                            Array.Clear(plain, 0, plain.Length);
                        });
                    }
                    catch (AggregateException aggEx)
                    {
                        // Surface a crypto or I/O error unambiguously rather
                        // than wrapping it in AggregateException, which only
                        // some callers know how to unwrap.
                        throw UnwrapParallelError(aggEx);
                    }
                }

                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                {
                    // Written in index order 0..TotalShards-1 rather than manifest list order; an
                    // index that was never decrypted fails here instead of leaving a gap.
                    for (int i = 0; i < manifest.TotalShards; i++)
                    {
                        string tempPath;
                        if (!tempByIndex.TryGetValue(i, out tempPath))
                            throw new InvalidDataException("Missing decrypted shard " + i + " during reassembly.");
                        byte[] plain = File.ReadAllBytes(tempPath);
                        fs.Write(plain, 0, plain.Length);
                    }
                }

                // The final hash is checked against the sender's whole-file hash, so a reordered
                // or dropped shard that passes its own checks is still caught.
                string actualHash = CryptoHelper.ComputeFileSHA256(outputPath);
                if (!string.Equals(actualHash, manifest.FileHashSHA256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Final file hash mismatch — file may be corrupted.");

                return outputPath;
            }
            finally
            {
                // Temp plaintext files are removed on success and on failure; a file that cannot
                // be deleted is skipped so cleanup does not hide the original exception.
                foreach (var kvp in tempByIndex)
                {
                    try
                    {
                        if (File.Exists(kvp.Value))
                            File.Delete(kvp.Value);
                    }
                    catch (IOException) { }
                }
            }
        }

        private string ReassembleLegacy(
            ShardManifest manifest,
            string shardsDirectory,
            string outputDirectory,
            string password)
        {
            string outputPath = Path.Combine(outputDirectory, RequireBareFileName(manifest.OriginalFileName, "Original file name"));

            // All shards are verified before any are joined, because the format 1 ciphertext spans
            // all shards and can only be decrypted whole.
            foreach (var shard in manifest.Shards)
            {
                string shardPath = Path.Combine(shardsDirectory, RequireBareFileName(shard.StoredFileName, "Shard file name"));
                if (!File.Exists(shardPath))
                    throw new FileNotFoundException(string.Format(
                        "Shard {0} missing: {1}", shard.Index, shard.StoredFileName));

                string actual = CryptoHelper.ComputeBytesSHA256(File.ReadAllBytes(shardPath));
                if (!string.Equals(actual, shard.ShardHashSHA256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(string.Format(
                        "Shard {0} hash mismatch — possible corruption or tampering.", shard.Index));
            }

            // The joined ciphertext is staged next to the shards and decrypted as one file.
            string encPath = Path.Combine(shardsDirectory, manifest.TransferId + "_reassembled.enc");
            using (var fs = new FileStream(encPath, FileMode.Create, FileAccess.Write))
            {
                foreach (var shard in manifest.Shards)
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(shardsDirectory, RequireBareFileName(shard.StoredFileName, "Shard file name")));
                    fs.Write(data, 0, data.Length);
                }
            }

            try
            {
                CryptoEngine.DecryptFile(encPath, outputPath, password);

                string actualHash = CryptoHelper.ComputeFileSHA256(outputPath);
                if (!string.Equals(actualHash, manifest.FileHashSHA256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Final file hash mismatch — file may be corrupted.");
            }
            finally
            {
                // The staged ciphertext goes on failure too.
                File.Delete(encPath);
            }
            return outputPath;
        }

        private static string RequireBareFileName(string name, string what)
        {
            // Path.GetFileName leaves a name unchanged only when it has no directory part; "." and
            // ".." are rejected explicitly because they pass that test.
            if (string.IsNullOrEmpty(name) || name == "." || name == ".."
                || !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal))
                throw new InvalidDataException(what + " in manifest is not a plain file name: " + name);
            return name;
        }

        private static int ReadFull(Stream s, byte[] buf, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Stream.Read may return fewer bytes than asked; the loop repeats until the buffer
                // is full or the stream ends.
                int n = s.Read(buf, total, count - total);
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        private static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Flattens an AggregateException from a parallel loop. An
        /// authentication failure from the cipher is turned into a
        /// CryptographicException (wrong password or altered shard);
        /// otherwise the first inner exception is returned.
        /// </summary>
        private static Exception UnwrapParallelError(AggregateException agg)
        {
            var inner = agg.Flatten().InnerExceptions;
            foreach (var e in inner)
            {
                // An authentication failure on any worker takes priority over other errors, so the
                // caller sees a CryptographicException rather than a secondary fault.
                if (e is Org.BouncyCastle.Crypto.InvalidCipherTextException)
                    return new CryptographicException(
                        "Decryption failed: wrong password, or a shard was altered or out of place.", e);
            }
            // The AggregateException itself is returned only when it carries no inner exceptions.
            return inner.Count > 0 ? inner[0] : (Exception)agg;
        }
    }
}
