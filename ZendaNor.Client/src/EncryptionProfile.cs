using System.Collections.Generic;
using ZendaNor.Shared;

namespace ZendaNor.Client
{
    /// <summary>
    /// One entry of the encryption list: a level, its name and what it does.
    /// </summary>
    public sealed class EncryptionProfile
    {
        public static readonly IReadOnlyList<EncryptionProfile> All = new[]
        {
            new EncryptionProfile(EncryptionLevel.Basic, "Basic", "AES-256-GCM. The fastest."),
            new EncryptionProfile(EncryptionLevel.Medium, "Medium", "AES-256-GCM, then ChaCha20-Poly1305 over it."),
            new EncryptionProfile(EncryptionLevel.Hardcore, "Hardcore", "AES-256-GCM, ChaCha20-Poly1305, Serpent and Twofish. The slowest."),
        };

        private EncryptionProfile(EncryptionLevel level, string displayName, string speedHint)
        {
            Level = level;
            DisplayName = displayName;
            SpeedHint = speedHint;
        }

        public EncryptionLevel Level { get; }
        public string DisplayName { get; }
        public string SpeedHint { get; }
    }
}
