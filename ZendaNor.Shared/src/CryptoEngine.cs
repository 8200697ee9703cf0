/*
 * Encrypts and decrypts shards with stacked authenticated ciphers keyed from one password. A
 * session runs PBKDF2 once and slices the output into one 32-byte key per layer. EncryptShard then
 * seals the data layer by layer, and DecryptShard removes the layers in reverse. Process builds a
 * fresh cipher for each layer call. Decryption needs the same password, level, transfer id, salt,
 * shard index and shard count as encryption, or a tag check throws.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ZendaNor.Shared
{
    /// <summary>
    /// Password-based shard encryption. Each level is a stack of authenticated ciphers, one key
    /// each, all derived from the password and a random salt through PBKDF2-SHA256:
    ///   Basic    = AES-256-GCM
    ///   Medium   = AES-256-GCM, then ChaCha20-Poly1305
    ///   Hardcore = AES-256-GCM, ChaCha20-Poly1305, Serpent-256-GCM, then Twofish-256-GCM
    /// Every layer writes a fresh 12-byte nonce before its ciphertext and tag, and binds the
    /// transfer id, the shard index and the shard count as associated data, so a wrong password,
    /// a changed byte or a shard moved to another place fails with InvalidCipherTextException.
    /// </summary>
    public static class CryptoEngine
    {
        public const int SaltSize = 16;
        private const int KeySize = 32;
        private const int NonceSize = 12;
        /// <summary>
        /// A 128-bit tag is 16 bytes, so every layer adds 12 nonce bytes plus 16 tag bytes, 28 in
        /// all, to its input.
        /// </summary>
        private const int TagBits = 128;
        private const int Pbkdf2Iterations = 100000;

        private static readonly SecureRandom Random = new SecureRandom();

        public static ShardCryptoSession CreateEncryptionSession(string password, EncryptionLevel level, Guid transferId)
        {
            // A new salt for each encryption session gives different keys for every transfer, even
            // with the same password. The caller must keep session.Salt, because decryption can't
            // derive the keys without it.
            var salt = new byte[SaltSize];
            Random.NextBytes(salt);
            return new ShardCryptoSession(password, level, transferId, salt);
        }

        public static ShardCryptoSession CreateDecryptionSession(string password, EncryptionLevel level, Guid transferId, byte[] salt)
        {
            return new ShardCryptoSession(password, level, transferId, salt);
        }

        /// <summary>
        /// Decrypts a format-1 file: one byte of level, the salt, the 16-byte transfer id, then a
        /// single EncryptShard(0, 1, whole file) blob.
        /// </summary>
        public static void DecryptFile(string encPath, string outputPath, string password)
        {
            byte[] data = File.ReadAllBytes(encPath);
            // 1 level byte + 16 salt bytes + 16 id bytes = 33. A file of exactly 33 bytes passes
            // this check with an empty blob, which DecryptShard then rejects as too short.
            int headerSize = 1 + SaltSize + 16;
            if (data.Length < headerSize)
                throw new InvalidDataException("Encrypted file is too short to hold its header.");

            // The byte isn't range-checked here; a value outside the enum makes LayersFor throw
            // ArgumentOutOfRangeException from the session constructor.
            var level = (EncryptionLevel)data[0];
            var salt = new byte[SaltSize];
            Array.Copy(data, 1, salt, 0, SaltSize);
            var idBytes = new byte[16];
            // new Guid(byte[]) reads the bytes in the order Guid.ToByteArray writes them, so the
            // id matches the one the encryptor bound into the associated data.
            Array.Copy(data, 1 + SaltSize, idBytes, 0, 16);
            var blob = new byte[data.Length - headerSize];
            Array.Copy(data, headerSize, blob, 0, blob.Length);

            // The output is written only after every tag has been checked, so a wrong password
            // leaves no output file, and the using block clears the keys on failure too. Index 0
            // and count 1 must match what the file was encrypted with.
            using (var session = CreateDecryptionSession(password, level, new Guid(idBytes), salt))
                File.WriteAllBytes(outputPath, session.DecryptShard(0, 1, blob));
        }

        /// <summary>
        /// Keys for one transfer. Every call builds its own cipher objects, so one session can be
        /// used from several threads at once.
        /// </summary>
        public sealed class ShardCryptoSession : IDisposable
        {
            private readonly CipherAlgorithm[] _layers;
            private readonly byte[][] _keys;
            private readonly byte[] _transferId;

            public byte[] Salt { get; }

            internal ShardCryptoSession(string password, EncryptionLevel level, Guid transferId, byte[] salt)
            {
                if (password == null) throw new ArgumentNullException(nameof(password));
                if (salt == null || salt.Length != SaltSize) throw new ArgumentException("The salt must be " + SaltSize + " bytes.", nameof(salt));
                _layers = LayersFor(level);
                Salt = salt;
                _transferId = transferId.ToByteArray();

                var gen = new Pkcs5S2ParametersGenerator(new Sha256Digest());
                gen.Init(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations);
                // The bit count sets the total key material. Hardcore asks for 32 * 8 * 4 = 1024
                // bits, which is 128 bytes sliced into keys at offsets 0, 32, 64 and 96. Changing
                // KeySize, the layer order or this slicing changes the keys, and data sealed
                // before would no longer decrypt.
                byte[] material = ((KeyParameter)gen.GenerateDerivedMacParameters(KeySize * 8 * _layers.Length)).GetKey();
                _keys = new byte[_layers.Length][];
                for (int i = 0; i < _layers.Length; i++)
                {
                    _keys[i] = new byte[KeySize];
                    Array.Copy(material, i * KeySize, _keys[i], 0, KeySize);
                }
                Array.Clear(material, 0, material.Length);
            }

            /// <summary>
            /// Each pass seals the previous pass's output, so the first layer is innermost. The
            /// size grows by 28 bytes a layer: a 100-byte payload at Hardcore comes out as 100 + 4
            /// * 28 = 212 bytes.
            /// </summary>
            public byte[] EncryptShard(int index, int total, byte[] payload)
            {
                byte[] aad = AssociatedData(index, total);
                byte[] data = payload;
                for (int i = 0; i < _layers.Length; i++)
                {
                    var nonce = new byte[NonceSize];
                    Random.NextBytes(nonce);
                    byte[] sealedData = Process(_layers[i], true, _keys[i], nonce, aad, data, 0, data.Length);
                    var layer = new byte[NonceSize + sealedData.Length];
                    Array.Copy(nonce, layer, NonceSize);
                    Array.Copy(sealedData, 0, layer, NonceSize, sealedData.Length);
                    data = layer;
                }
                return data;
            }

            public byte[] DecryptShard(int index, int total, byte[] blob)
            {
                byte[] aad = AssociatedData(index, total);
                byte[] data = blob;
                for (int i = _layers.Length - 1; i >= 0; i--)
                {
                    // Checked before every layer, so a truncated inner layer fails with the same
                    // exception type as a bad tag instead of with an argument error from the
                    // cipher.
                    if (data.Length < NonceSize + TagBits / 8)
                        throw new InvalidCipherTextException("Shard " + index + " is too short to be a ciphertext.");
                    var nonce = new byte[NonceSize];
                    Array.Copy(data, nonce, NonceSize);
                    data = Process(_layers[i], false, _keys[i], nonce, aad, data, NonceSize, data.Length - NonceSize);
                }
                return data;
            }

            public void Dispose()
            {
                foreach (var k in _keys)
                    Array.Clear(k, 0, k.Length);
            }

            /// <summary>
            /// Builds 24 bytes: the transfer id, then index and total in the byte order
            /// BitConverter uses on this machine. For index 2 of 5 on a little-endian machine,
            /// bytes 16 to 23 are 02 00 00 00 05 00 00 00. A shard opened under any other id, index
            /// or count fails the tag check.
            /// </summary>
            private byte[] AssociatedData(int index, int total)
            {
                var aad = new byte[16 + 4 + 4];
                Array.Copy(_transferId, aad, 16);
                Array.Copy(BitConverter.GetBytes(index), 0, aad, 16, 4);
                Array.Copy(BitConverter.GetBytes(total), 0, aad, 20, 4);
                return aad;
            }
        }

        private static CipherAlgorithm[] LayersFor(EncryptionLevel level)
        {
            switch (level)
            {
                case EncryptionLevel.Basic:
                    return new[] { CipherAlgorithm.Aes256Gcm };
                case EncryptionLevel.Medium:
                    return new[] { CipherAlgorithm.Aes256Gcm, CipherAlgorithm.ChaCha20Poly1305 };
                case EncryptionLevel.Hardcore:
                    return new[] { CipherAlgorithm.Aes256Gcm, CipherAlgorithm.ChaCha20Poly1305, CipherAlgorithm.Serpent256Gcm, CipherAlgorithm.Twofish256Gcm };
                default:
                    throw new ArgumentOutOfRangeException(nameof(level), level, "Unknown encryption level.");
            }
        }

        /// <summary>
        /// A new cipher object per call keeps sessions free of shared cipher state. The default
        /// branch covers Twofish256Gcm, the only other value LayersFor produces.
        /// </summary>
        private static IAeadCipher NewCipher(CipherAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case CipherAlgorithm.Aes256Gcm: return new GcmBlockCipher(new AesEngine());
                case CipherAlgorithm.ChaCha20Poly1305: return new ChaCha20Poly1305();
                case CipherAlgorithm.Serpent256Gcm: return new GcmBlockCipher(new SerpentEngine());
                default: return new GcmBlockCipher(new TwofishEngine());
            }
        }

        private static byte[] Process(CipherAlgorithm algorithm, bool encrypt, byte[] key, byte[] nonce, byte[] aad, byte[] input, int offset, int length)
        {
            IAeadCipher cipher = NewCipher(algorithm);
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), TagBits, nonce, aad));
            // GetOutputSize is an upper bound, so when fewer bytes are written the result is
            // trimmed to n. On decryption DoFinal checks the tag and throws
            // InvalidCipherTextException before any plaintext is returned.
            var output = new byte[cipher.GetOutputSize(length)];
            int n = cipher.ProcessBytes(input, offset, length, output, 0);
            n += cipher.DoFinal(output, n);
            if (n == output.Length)
                return output;
            var exact = new byte[n];
            Array.Copy(output, exact, n);
            return exact;
        }
    }
}
