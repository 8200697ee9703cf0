/*
 * Drives DirectoryClient against an in-memory directory server that each test starts on its own
 * free loopback port and stops in Dispose, so accounts never carry over between tests. SignedIn
 * goes through register, verify and login using the code the server hands back. The facts then
 * check sign-in state, error messages, friend requests, buddy lookups and quota sums against what
 * the server stores.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using ZendaNor.Client;
using ZendaNor.DirectoryStub;

namespace ZendaNor.Tests
{
    // DirectoryClient against the directory stand-in, started by each test on a free port.
    public class DirectoryClientTests : IDisposable
    {
        private readonly DirectoryServer _server;
        internal readonly string Url;

        public DirectoryClientTests()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _server = new DirectoryServer(new Uri(Url).Port);
            _server.Start();
        }

        public void Dispose() => _server.Stop();

        internal static int FreePort()
        {
            // Port 0 makes the OS pick a free port, which is read and released so the server can
            // bind to it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Signs up, confirms with the returned code and signs in, as SignupForm and LoginForm do.
        internal DirectoryClient SignedIn(string user, string name)
        {
            var dir = new DirectoryClient(Url);
            RegisterResult reg = dir.Register(user, "password1", user + "@example.com", name, "1 Main St", "Springfield", "OK", "12345", "555");
            Assert.True(reg.Ok, reg.Error);
            Assert.True(reg.NeedsVerification);
            // The server returns the confirmation code as DevCode, a zero-padded six-digit number.
            Assert.Matches("^[0-9]{6}$", reg.DevCode);
            Assert.True(dir.VerifyCode(user, reg.DevCode, out string err), err);
            Assert.True(dir.Login(user, "password1", out err), err);
            return dir;
        }

        [Fact]
        public void NewAccountIsConfirmedAndSignsIn()
        {
            DirectoryClient dir = SignedIn("alice", "Alice Able");

            Assert.True(dir.IsLoggedIn);
            Assert.Equal("alice", dir.Username);
            Assert.Same(dir, DirectoryClient.Active);
        }

        [Fact]
        public void SignUpAndSignInFailuresCarryTheDirectorysMessage()
        {
            SignedIn("alice", "Alice");
            var dir = new DirectoryClient(Url);

            // Taken because the server's account table ignores case, so ALICE collides with alice.
            RegisterResult taken = dir.Register("ALICE", "password1", "", "", "", "", "", "", "");
            Assert.False(taken.Ok);
            Assert.Contains("taken", taken.Error);

            RegisterResult bob = dir.Register("bob", "password1", "", "", "", "", "", "", "");
            // Picks a code that can't equal the real one, so the mismatch is certain.
            string wrongCode = bob.DevCode == "000000" ? "111111" : "000000";
            Assert.False(dir.VerifyCode("bob", wrongCode, out string err));
            Assert.Equal("That code didn't match.", err);
            Assert.False(dir.Login("bob", "password1", out err));
            Assert.Contains("Confirm your account", err);
            Assert.False(dir.Login("alice", "wrong-password", out err));
            Assert.Equal("Wrong username or password.", err);
            Assert.False(dir.IsLoggedIn);

            // This client never signed in, so the server finds no session for it and refuses each
            // call with that message.
            Assert.Empty(dir.GetBuddies(out err));
            Assert.Equal("Sign in first.", err);
            Assert.Null(dir.GetQuota(out err));
            Assert.False(new DirectoryClient("http://127.0.0.1:" + FreePort()).Login("alice", "password1", out err));
            Assert.StartsWith("Can't reach the directory", err);
        }

        [Fact]
        public void FriendRequestIsPromptedOnceAndAcceptedIntoBuddies()
        {
            DirectoryClient alice = SignedIn("alice", "Alice Able");
            var prompted = new List<PendingRequest>();
            var got = new ManualResetEventSlim();
            // The handler fills the list and signals the event the test waits on below; the lock
            // guards the list between the handler and the test.
            alice.FriendRequestsReceived += list => { lock (prompted) prompted.AddRange(list); got.Set(); };
            DirectoryClient bob = SignedIn("bob", "Bob Baker");

            // "able" matches through Alice's display name, case-insensitively; bob is left out of
            // his own results.
            List<UserMatch> found = bob.SearchUsers("able", out string err);
            Assert.Equal("alice", Assert.Single(found).Username);
            Assert.True(found[0].Online);
            Assert.False(found[0].IsBuddy);
            Assert.True(bob.SendFriendRequest("alice", out err), err);
            // A second request to the same person is refused while the first is pending.
            Assert.False(bob.SendFriendRequest("alice", out err));

            Assert.True(got.Wait(15000));
            // The server returns a pending request on every ping until it is answered, so six more
            // seconds give the client time for repeat deliveries. Single then shows it prompted
            // only once.
            Thread.Sleep(6000);
            PendingRequest req = Assert.Single(prompted);
            Assert.Equal("bob", req.FromUsername);
            Assert.Equal("Bob Baker", req.FromDisplayName);
            Assert.True(alice.RespondFriendRequest(req.RequestId, true, out err), err);

            BuddyInfo buddy = Assert.Single(bob.GetBuddies(out err));
            Assert.Equal("alice", buddy.Username);
            Assert.True(buddy.Online);
            Assert.Equal("bob", Assert.Single(alice.GetBuddies(out err)).Username);
            // An empty query lists every other confirmed user, here only alice, now flagged as a
            // buddy.
            Assert.True(Assert.Single(bob.SearchUsers("", out err)).IsBuddy);
            // The server records the address each request came from, which is loopback in these
            // tests.
            Assert.Equal("127.0.0.1", alice.PublicIp);
        }

        [Fact]
        public void AddBuddyAndLookupGiveTheBuddysAddress()
        {
            DirectoryClient alice = SignedIn("alice", "Alice");
            DirectoryClient bob = SignedIn("bob", "Bob");
            SignedIn("carol", "Carol");
            alice.SetListenPort(9512);

            Assert.False(bob.Lookup("alice", out string err).Found);
            Assert.Contains("isn't one of your buddies", err);
            Assert.False(bob.AddBuddy("nobody", out err));
            // AddBuddy links both sides at once without a request, which the last assert confirms
            // from alice's side; carol, never added, stays out of her list.
            Assert.True(bob.AddBuddy("alice", out err), err);
            Assert.False(bob.AddBuddy("alice", out err));
            Assert.Contains("already your buddy", err);

            LookupInfo found = bob.Lookup("alice", out err);
            Assert.True(found.Found && found.Online);
            Assert.Equal("127.0.0.1", found.Ip);
            Assert.Equal(9512, found.Port);
            Assert.Equal(new[] { "bob" }, alice.GetBuddies(out err).ConvertAll(b => b.Username));
        }

        [Fact]
        public void QuotaIsTheFreeTierLessWhatWasRecorded()
        {
            DirectoryClient alice = SignedIn("alice", "Alice");
            alice.RecordBytes(300_000);
            alice.RecordBytes(24_000);

            QuotaInfo quota = alice.GetQuota(out string err);
            Assert.Equal(1L << 30, quota.Limit);
            // 300,000 + 24,000 = 324,000 bytes, leaving 1,073,741,824 - 324,000 = 1,073,417,824 of
            // the 1 GiB limit.
            Assert.Equal(324_000, quota.Used);
            Assert.Equal((1L << 30) - 324_000, quota.Remaining);
        }
    }
}
