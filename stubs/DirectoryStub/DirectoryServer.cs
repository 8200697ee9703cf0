// Stand-in for the ZendaNor directory server, which is outside this program and can't be had.
// A small working replacement for DirectoryClient and for TransferClient's registry lookup, with
// its data in memory for one run. No mail is set up, so the confirmation code is returned as
// DevCode; passwords are compared as registered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ZendaNor.DirectoryStub
{
    public class DirectoryServer
    {
        private const long FreeTierBytesPerMonth = 1L << 30;
        private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(15);

        private sealed class Account
        {
            public string Username, Password, Name, Code, Ip;
            public bool Confirmed;
            public DateTime LastSeenUtc;
            public int ListenPort;
            public readonly HashSet<string> Buddies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string UsageMonth;
            public long Used;
            public string DisplayName => string.IsNullOrEmpty(Name) ? Username : Name;
            public bool Online => DateTime.UtcNow - LastSeenUtc < OnlineWindow;
        }

        private sealed class FriendRequest
        {
            public int Id;
            public Account From, To;
        }

        private readonly HttpListener _http = new HttpListener();
        private readonly object _gate = new object();
        private readonly Random _random = new Random();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _sessions = new Dictionary<string, Account>();
        private readonly List<FriendRequest> _requests = new List<FriendRequest>();
        private int _nextRequestId = 1;
        private Account _lastServer;

        public DirectoryServer(int port)
        {
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _http.Start();
            new Thread(() =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _http.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
                }
            }) { IsBackground = true, Name = "directory-stub" }.Start();
        }

        public void Stop()
        {
            _http.Close();
        }

        private void Serve(HttpListenerContext ctx)
        {
            var json = new JavaScriptSerializer();
            object reply;
            try
            {
                string action = ctx.Request.Url.AbsolutePath.Trim('/');
                string ip = ctx.Request.RemoteEndPoint.Address.ToString();
                Dictionary<string, object> body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    body = text.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
                }
                lock (_gate)
                    reply = Handle(ctx.Request.HttpMethod, action, body, ip);
            }
            catch (Exception ex)
            {
                reply = Error(ex.Message);
            }

            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(reply));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private static Dictionary<string, object> Error(string message) => new Dictionary<string, object> { ["error"] = message };

        private static string Str(Dictionary<string, object> body, string key) =>
            body.TryGetValue(key, out object v) && v != null ? v.ToString().Trim() : string.Empty;

        private object Handle(string method, string action, Dictionary<string, object> body, string ip)
        {
            // The registry: the address of the last ZendaNor server reported to the directory.
            if (method == "GET" && action == "lookup")
                return _lastServer == null ? Error("No ZendaNor server is known yet.")
                    : (object)new { ip = _lastServer.Ip, port = _lastServer.ListenPort };

            switch (action)
            {
                case "register": return Register(body);
                case "verify": return Verify(body);
                case "login": return Login(body, ip);
            }

            if (!_sessions.TryGetValue(Str(body, "token"), out Account me))
                return Error("Sign in first.");
            me.LastSeenUtc = DateTime.UtcNow;
            me.Ip = ip;

            switch (action)
            {
                case "ping":
                    return new { ip, requests = _requests.Where(r => r.To == me).Select(r => new { RequestId = r.Id, FromUsername = r.From.Username, FromDisplayName = r.From.DisplayName }).ToList() };
                case "search":
                    string q = Str(body, "query");
                    return new
                    {
                        users = _accounts.Values
                            .Where(a => a != me && a.Confirmed && (q.Length == 0
                                || a.Username.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                || a.DisplayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                            .OrderByDescending(a => a.Online).ThenBy(a => a.Username)
                            .Select(a => new { a.Username, a.DisplayName, a.Online, IsBuddy = me.Buddies.Contains(a.Username) }).ToList()
                    };
                case "friend-request": return SendFriendRequest(me, Str(body, "username"));
                case "friend-respond": return RespondFriendRequest(me, Convert.ToInt32(body["requestId"]), Convert.ToBoolean(body["accept"]));
                case "buddies":
                    return new
                    {
                        buddies = me.Buddies.Select(n => _accounts[n]).OrderByDescending(a => a.Online).ThenBy(a => a.Username)
                            .Select(a => new { a.Username, a.DisplayName, a.Online }).ToList()
                    };
                case "add-buddy": return AddBuddy(me, Str(body, "username"));
                case "lookup-user":
                    string who = Str(body, "username");
                    if (!me.Buddies.Contains(who)) return Error("\"" + who + "\" isn't one of your buddies.");
                    Account buddy = _accounts[who];
                    return new { Found = true, buddy.Online, buddy.Ip, Port = buddy.ListenPort };
                case "quota":
                    ResetUsageMonth(me);
                    return new { me.Used, Limit = FreeTierBytesPerMonth, Remaining = Math.Max(0, FreeTierBytesPerMonth - me.Used) };
                case "record-bytes":
                    ResetUsageMonth(me);
                    me.Used += Convert.ToInt64(body["bytes"]);
                    return new { ok = true };
                case "listen-port":
                    me.ListenPort = Convert.ToInt32(body["port"]);
                    _lastServer = me;
                    return new { ok = true };
            }
            return Error("Unknown request: " + action);
        }

        private object Register(Dictionary<string, object> body)
        {
            string user = Str(body, "username");
            if (user.Length == 0 || Str(body, "password").Length == 0) return Error("A username and a password are needed.");
            if (_accounts.ContainsKey(user)) return Error("The username \"" + user + "\" is taken.");
            var account = new Account { Username = user, Password = body["password"].ToString(), Name = Str(body, "name"), Code = _random.Next(0, 1000000).ToString("D6") };
            _accounts[user] = account;
            return new { NeedsVerification = true, DevCode = account.Code };
        }

        private object Verify(Dictionary<string, object> body)
        {
            if (!_accounts.TryGetValue(Str(body, "username"), out Account account)) return Error("No account by that name.");
            if (account.Code != Str(body, "code")) return Error("That code didn't match.");
            account.Confirmed = true;
            return new { ok = true };
        }

        private object Login(Dictionary<string, object> body, string ip)
        {
            if (!_accounts.TryGetValue(Str(body, "username"), out Account account) || account.Password != (body["password"] ?? "").ToString())
                return Error("Wrong username or password.");
            if (!account.Confirmed) return Error("Confirm your account with the emailed code first.");
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = account;
            account.LastSeenUtc = DateTime.UtcNow;
            account.Ip = ip;
            return new { token, username = account.Username };
        }

        private object SendFriendRequest(Account me, string username)
        {
            if (!_accounts.TryGetValue(username, out Account to) || !to.Confirmed) return Error("No user named \"" + username + "\".");
            if (to == me) return Error("That's you.");
            if (me.Buddies.Contains(to.Username)) return Error(to.DisplayName + " is already your buddy.");
            if (_requests.Any(r => r.From == me && r.To == to)) return Error("You already sent " + to.DisplayName + " a request.");
            _requests.Add(new FriendRequest { Id = _nextRequestId++, From = me, To = to });
            return new { ok = true };
        }

        private object RespondFriendRequest(Account me, int requestId, bool accept)
        {
            FriendRequest req = _requests.Find(r => r.Id == requestId && r.To == me);
            if (req == null) return Error("No such friend request.");
            _requests.Remove(req);
            if (accept) MakeBuddies(me, req.From);
            return new { ok = true };
        }

        private object AddBuddy(Account me, string username)
        {
            if (!_accounts.TryGetValue(username, out Account other) || !other.Confirmed) return Error("No user named \"" + username + "\".");
            if (other == me) return Error("That's you.");
            if (me.Buddies.Contains(other.Username)) return Error(other.DisplayName + " is already your buddy.");
            MakeBuddies(me, other);
            return new { ok = true };
        }

        private void MakeBuddies(Account a, Account b)
        {
            a.Buddies.Add(b.Username);
            b.Buddies.Add(a.Username);
            _requests.RemoveAll(r => (r.From == a && r.To == b) || (r.From == b && r.To == a));
        }

        private static void ResetUsageMonth(Account a)
        {
            string month = DateTime.UtcNow.ToString("yyyy-MM");
            if (a.UsageMonth == month) return;
            a.UsageMonth = month;
            a.Used = 0;
        }
    }
}
