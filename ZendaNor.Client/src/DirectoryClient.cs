using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZendaNor.Client
{
    /// <summary>
    /// The client's side of the directory: accounts, presence, friends, buddies, lookups and the
    /// transfer quota, as JSON over HTTP POST to DirectoryUrl. Every call gives the directory's
    /// message in err on failure; lists come back non-null even then. After a sign-in a periodic
    /// ping keeps the user present, learns the public IP the directory sees and brings pending
    /// friend requests.
    /// </summary>
    public class DirectoryClient
    {
        private const int PingIntervalMs = 5000;

        private readonly string _baseUrl;
        private readonly HashSet<int> _raisedRequests = new HashSet<int>();
        private string _token;
        private Timer _ping;

        // The signed-in client, for the windows that open after sign-in.
        public static DirectoryClient Active { get; private set; }

        public bool IsLoggedIn => _token != null;
        public string Username { get; private set; }
        public string PublicIp { get; private set; }

        public event Action<string> PublicIpUpdated;
        public event Action<List<PendingRequest>> FriendRequestsReceived;

        public DirectoryClient(string directoryUrl)
        {
            _baseUrl = (directoryUrl ?? string.Empty).TrimEnd('/');
        }

        public bool Login(string username, string password, out string err)
        {
            var r = Call("login", out err, "username", username, "password", password);
            if (r == null) return false;
            _token = (string)r["token"];
            Username = (string)r["username"];
            Active = this;
            _ping?.Dispose();
            _ping = new Timer(_ => Ping(), null, 0, PingIntervalMs);
            return true;
        }

        public RegisterResult Register(string username, string password, string email, string name,
                                       string address, string city, string state, string zip, string phone)
        {
            var r = Call("register", out string err, "username", username, "password", password, "email", email,
                         "name", name, "address", address, "city", city, "state", state, "zip", zip, "phone", phone);
            if (r == null) return new RegisterResult { Ok = false, Error = err };
            var result = ConvertTo<RegisterResult>(r);
            result.Ok = true;
            return result;
        }

        public bool VerifyCode(string username, string code, out string err)
        {
            return Call("verify", out err, "username", username, "code", code) != null;
        }

        public List<UserMatch> SearchUsers(string query, out string err)
        {
            var r = Call("search", out err, "query", query);
            return r == null ? new List<UserMatch>() : ConvertTo<List<UserMatch>>(r["users"]);
        }

        public bool SendFriendRequest(string username, out string err)
        {
            return Call("friend-request", out err, "username", username) != null;
        }

        public bool RespondFriendRequest(int requestId, bool accept, out string err)
        {
            return Call("friend-respond", out err, "requestId", requestId, "accept", accept) != null;
        }

        public List<BuddyInfo> GetBuddies(out string err)
        {
            var r = Call("buddies", out err);
            return r == null ? new List<BuddyInfo>() : ConvertTo<List<BuddyInfo>>(r["buddies"]);
        }

        public bool AddBuddy(string username, out string err)
        {
            return Call("add-buddy", out err, "username", username) != null;
        }

        // Found is false when the name is not one of this user's buddies, or on any failure.
        public LookupInfo Lookup(string username, out string err)
        {
            var r = Call("lookup-user", out err, "username", username);
            return r == null ? new LookupInfo() : ConvertTo<LookupInfo>(r);
        }

        // Null when the directory gives no answer.
        public QuotaInfo GetQuota(out string err)
        {
            var r = Call("quota", out err);
            return r == null ? null : ConvertTo<QuotaInfo>(r);
        }

        public void RecordBytes(long bytes)
        {
            Call("record-bytes", out _, "bytes", bytes);
        }

        // Tells the directory which port this client receives on, for buddies' lookups.
        public void SetListenPort(int port)
        {
            Call("listen-port", out _, "port", port);
        }

        // Runs on a timer thread. A request is raised once, and only once someone listens.
        private void Ping()
        {
            var r = Call("ping", out _);
            if (r == null) return;

            string ip = r["ip"] as string;
            if (ip != PublicIp)
            {
                PublicIp = ip;
                PublicIpUpdated?.Invoke(ip);
            }

            var handler = FriendRequestsReceived;
            if (handler == null) return;
            var fresh = new List<PendingRequest>();
            lock (_raisedRequests)
            {
                foreach (var req in ConvertTo<List<PendingRequest>>(r["requests"]))
                    if (_raisedRequests.Add(req.RequestId)) fresh.Add(req);
            }
            if (fresh.Count > 0) handler(fresh);
        }

        private static T ConvertTo<T>(object value)
        {
            return new JavaScriptSerializer().ConvertToType<T>(value);
        }

        // Fields come in name/value pairs; the session token rides along once signed in.
        private Dictionary<string, object> Call(string action, out string err, params object[] fields)
        {
            var body = new Dictionary<string, object>();
            if (_token != null) body["token"] = _token;
            for (int i = 0; i + 1 < fields.Length; i += 2)
                body[(string)fields[i]] = fields[i + 1];

            try
            {
                var json = new JavaScriptSerializer();
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                var req = (HttpWebRequest)WebRequest.Create(_baseUrl + "/" + action);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = 10000;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (WebResponse resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var result = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    if (result.TryGetValue("error", out object e) && e != null)
                    {
                        err = e.ToString();
                        return null;
                    }
                    err = null;
                    return result;
                }
            }
            catch (Exception ex)
            {
                err = "Can't reach the directory: " + ex.Message;
                return null;
            }
        }
    }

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
