namespace ZendaNor.Client
{
    // A buddy from the directory, with presence status.
    public class BuddyInfo
    {
        public string Username;
        public string DisplayName;
        public bool Online;
    }

    // Result of resolving a username to its current connection endpoint.
    public class LookupInfo
    {
        /// <summary>
        /// When Found is false, Online, Ip and Port carry no meaning.
        /// </summary>
        public bool Found;
        public bool Online;
        public string Ip;
        public int Port;
    }

    // Daily outgoing-transfer quota state.
    public class QuotaInfo
    {
        public long Used;
        public long Limit;
        public long Remaining;
    }

    // A user search result.
    public class UserMatch
    {
        public string Username;
        public string DisplayName;
        public bool Online;
        public bool IsBuddy;   // already one of your buddies
    }

    // An incoming buddy request awaiting your approval.
    public class PendingRequest
    {
        public int RequestId;
        public string FromUsername;
        public string FromDisplayName;
    }

    public class RegisterResult { public bool Ok; public string Error; public bool NeedsVerification; public string DevCode; }
}
