/*
 * Runs the ALPACAS Client against a local test server on a loopback port and checks what it
 * reports back through a recording application object. ClientFixture starts the server once,
 * points Client's static addresses and intervals at it, writes a config holding a stored token and
 * calls Client.Initialize. ClientTests then share that one static Client, switching users with
 * SignIn and SignOut. Work runs on background ALPACAS threads and queued calls, so tests poll with
 * Wait and WaitFor instead of asserting at once. The fixture's Call helper posts straight to the
 * server's api.php, which lets a test act as a second user beside the signed-in Client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GURU.Core.ALPACAS;
using GURU.Core.Threading;
using Xunit;

namespace GURU.Core.Tests
{
    /// <summary>The stand-in server on a free loopback port, and Client initialized once against it from a config
    /// that holds a token alice got earlier.</summary>
    public sealed class ClientFixture : IDisposable
    {
        /// <summary>
        /// Collects what Client reports: call names in Calls, and tuples of messages, requests and
        /// responses in ChatData, plus received layouts and annotations.
        /// </summary>
        public readonly RecordingApplication App = new RecordingApplication();
        public readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// A fresh file name under the temp folder for every fixture, so separate runs never share
        /// a config.
        /// </summary>
        public readonly string Url, ConfigPath = Path.Combine(Path.GetTempPath(), "guru-alpacas-" + Guid.NewGuid().ToString("N") + ".cfg");
        public readonly bool StoredTokenAccepted;
        readonly AlpacasServer.Server server;

        public ClientFixture()
        {
            int port = FreePort();
            server = AlpacasServer.Server.Start(port, Path.Combine(AppContext.BaseDirectory, "alpacas-users.txt"));
            Url = "http://127.0.0.1:" + port + "/";
            // Set before Client.Initialize below, which already talks to the server when it checks
            // the stored token.
            Client.PortalBase = Url;
            Client.APIAddress = Url + "api.php";
            Client.QueueProcessInterval = 5;
            Client.ChatPollInterval = Client.TrackingPollInterval = 100;
            Interface.Initialize(App);
            ThreadManager.Initialize();
            // Written after the server starts because TokenOf asks that server for a token; it
            // holds a leading int 1, the username, the token and a true remember-me flag, the
            // fields ReadConfig later restores.
            using (var w = new BinaryWriter(File.Create(ConfigPath))) { w.Write(1); w.Write("alice"); w.Write(TokenOf("alice")); w.Write(true); }
            Client.Initialize(ConfigPath, null);
            // Captured here because later tests sign in other users on the same shared Client.
            StoredTokenAccepted = Client.Authenticated && Client.UserID == 1 && Client.Username == "alice";
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the
            // server or an HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// SignIn and TokenOf look passwords up here, so a user must be listed for either to work.
        /// </summary>
        public static readonly Dictionary<string, string> Passwords = new Dictionary<string, string> { { "alice", "alpaca-1" }, { "bob", "alpaca-2" }, { "carol", "alpaca-3" } };

        public string Call(params string[] kv)
        {
            // Reads kv as alternating keys and values; with an odd count, the integer division
            // drops the last key.
            var form = Enumerable.Range(0, kv.Length / 2).Select(i => new KeyValuePair<string, string>(kv[2 * i], kv[2 * i + 1]));
            // Blocks on the post and on reading the body, and returns the reply text whatever the
            // status code.
            return Http.PostAsync(Url + "api.php", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Drops the first three characters of the auth reply and keeps the rest as the token.
        /// </summary>
        public string TokenOf(string user) { return Call("fn", "auth", "user", user, "pass", Passwords[user]).Substring(3); }

        public void Dispose()
        {
            // Signing out first lets the ALPACAS threads end before the server they talk to is
            // stopped.
            ClientTests.SignOut();
            server.Stop();
            File.Delete(ConfigPath);
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, which these need because Client is
    /// static and shared.
    /// </summary>
    [Collection("ALPACAS Client")]
    public class ClientTests : IClassFixture<ClientFixture>
    {
        readonly ClientFixture fx;

        /// <summary>
        /// xUnit builds a new instance for every test, and each one points Interface back at the
        /// fixture's recorder.
        /// </summary>
        public ClientTests(ClientFixture fx) { this.fx = fx; Interface.Initialize(fx.App); }

        /// <summary>
        /// Polls every 5 ms for up to 10 seconds and checks the condition once more after the loop,
        /// so a result that turns true at the deadline still counts.
        /// </summary>
        static bool Wait(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
            return condition();
        }

        static T WaitFor<T>(Func<T> find)
        {
            T found = default(T);
            // Keeps the last value find gave, so the caller gets the object that ended the wait.
            Assert.True(Wait(() => (found = find()) != null));
            return found;
        }

        public static void SignOut()
        {
            if (Client.Authenticated) Client.SignOut();
            // Waits until no thread name in ThreadManager contains "ALPACAS", so the next sign-in
            // starts with no workers left over.
            Assert.True(Wait(() => !ThreadManager.GetThreadList().Any(t => t.Contains("ALPACAS"))));
        }

        static void SignIn(string user, int remember = 1)
        {
            // Only the username is compared, so a call for the user already signed in keeps the
            // old remember flag.
            if (Client.Authenticated && Client.Username == user) return;
            SignOut();
            // Authenticate returns null on success and an error text otherwise.
            Assert.Null(Client.Authenticate(user, ClientFixture.Passwords[user], remember));
        }

        static uint Now() { return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        int StatusChanges() { return fx.App.Calls.Count(c => c == "ALPACAS_AuthenticationStatusChanged"); }
        IEnumerable<ChatMessage> Messages { get { return fx.App.ChatData.SelectMany(d => d.Item1); } }
        /// <summary>
        /// Takes the second piece after splitting at spaces and colons: "deployment 17: Layout A"
        /// splits into deployment, 17, an empty string, Layout and A, which gives 17.
        /// </summary>
        static long IdIn(ChatMessage m) { return long.Parse(m.Content.Split(' ', ':')[1]); }

        [Fact]
        public void InitializeTakesTheStoredTokenAndTheConfigKeepsUserAndRememberMe()
        {
            Assert.True(fx.StoredTokenAccepted);
            SignIn("bob", 1);
            Client.Username = "?";
            Client.RememberMe = false;
            // Signing in with remember-me wrote the config, so reading it back restores bob and
            // true over the values cleared above.
            Client.ReadConfig();
            Assert.Equal(("bob", true), (Client.Username, Client.RememberMe));

            SignIn("alice", 0);
            SignOut();
            Client.Username = Client.Token = "?";
            Client.RememberMe = true;
            Client.ReadConfig();
            // After a sign-in without remember-me and a sign-out, the config still names the user
            // but holds an empty token and a false flag.
            Assert.Equal(("alice", "", false), (Client.Username, Client.Token, Client.RememberMe));
        }

        [Fact]
        public void AuthenticateSignsInOrSaysWhatWentWrong()
        {
            SignOut();
            // The server's error text comes back as Authenticate's result, and none of these calls
            // signs in.
            Assert.Equal("no such user", Client.Authenticate("nobody", "x", 0));
            Assert.Equal("wrong password", Client.Authenticate("alice", "wrong", 0));
            Assert.Equal("bad request", Client.Authenticate("alice", "", 0));
            Assert.False(Client.Authenticated);

            // A host that answers without "state:" on sign-in, and then on the privilege call.
            string plain = "http://127.0.0.1:" + ClientFixture.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(plain);
            listener.Start();
            // Answers every request with 503 and a plain-text body; the catch ends the loop once
            // the listener is closed in finally.
            new Thread(() => { try { while (true) { var c = listener.GetContext(); c.Response.StatusCode = 503; c.Response.OutputStream.Write(Encoding.ASCII.GetBytes("Service Unavailable")); c.Response.Close(); } } catch { } }) { IsBackground = true }.Start();
            try
            {
                Client.PortalBase = plain;
                // With the portal on the plain host, its body text is returned as the error and
                // nothing signs in.
                Assert.Equal("Service Unavailable", Client.Authenticate("alice", "alpaca-1", 0));
                Assert.False(Client.Authenticated);
                Client.PortalBase = fx.Url;
                Client.APIAddress = plain + "api.php";
                // With only the API address on the plain host, sign-in still succeeds but every
                // privilege stays off.
                Assert.Null(Client.Authenticate("alice", "alpaca-1", 0));
                Assert.Equal((true, false, false, false), (Client.Authenticated, Client.CanChat, Client.CanAnnotate, Client.CanTrack));
            }
            finally
            {
                // Restored in finally so that a failed assert does not leave later tests talking
                // to the closed listener.
                Client.PortalBase = fx.Url;
                Client.APIAddress = fx.Url + "api.php";
                listener.Close();
            }

            int changes = StatusChanges();
            Assert.Null(Client.Authenticate("alice", "alpaca-1", 1));
            Assert.True(Client.Authenticated);
            // One successful Authenticate raises exactly one status-change callback.
            Assert.Equal(("alice", changes + 1), (Client.Username, StatusChanges()));
        }

        [Fact]
        public void PrivilegesGroupsAndTrackersFollowTheSignedInUser()
        {
            SignIn("alice");
            // alice is user 1 with all three privileges, and sign-in gives her one active tracker
            // per tracking group, keyed 10 and 11.
            Assert.Equal((1L, true, true, true), (Client.UserID, Client.CanChat, Client.CanAnnotate, Client.CanTrack));
            Assert.Equal(new[] { "Intercept", "Mesonet" }, Client.TrackingGroupNames);
            Assert.Equal(new long[] { 10, 11 }, Client.TrackingGroupIDs);
            Assert.Equal(new long[] { 10, 11 }, Client.ActiveTrackers.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "Field ops", "Deployments" }, Client.ChatGroupNames);
            Assert.Equal(new long[] { 20, 21 }, Client.ChatGroupIDs);

            // carol may track but is in no tracking group, and may not chat.
            SignIn("carol");
            Assert.Equal((3L, false, false, true), (Client.UserID, Client.CanChat, Client.CanAnnotate, Client.CanTrack));
            Assert.Empty(Client.TrackingGroupIDs);
            Assert.Empty(Client.ActiveTrackers);
            Assert.Empty(Client.ChatGroupIDs);
        }

        [Fact]
        public void ChatMessagesAndAcksGoBothWays()
        {
            SignIn("alice");
            string bob = fx.TokenOf("bob");
            // The group message asks for acknowledgement; the second message goes straight to user
            // 2.
            Client.SendChatMessage(new ChatRecipient { TargetType = ChatTarget.Group, TargetID = 20 }, "please ack", true);
            Client.SendChatMessage(new ChatRecipient { TargetType = ChatTarget.User, TargetID = 2 }, "hi bob");
            // The request reaches ChatData naming bob, user 2, as its recipient, and its tab is
            // (1, 20): type 1 for a group, then the group ID.
            var req = WaitFor(() => fx.App.ChatData.SelectMany(d => d.Item2).FirstOrDefault(r => r.Message.Content == "please ack"));
            Assert.Equal((2L, "bob", "alice"), (req.RecipientID, req.RecipientName, req.Message.SenderName));
            Assert.Equal(Tuple.Create((byte)1, 20L), req.Message.GetTabID());

            // The server is driven as bob here: he acks the request, then sends a direct message
            // with recip_type 0, a user, to ID 1.
            fx.Call("fn", "chak", "token", bob, "request_id", req.ID.ToString());
            fx.Call("fn", "chtx", "token", bob, "recip_type", "0", "recip_id", "1", "content", "hi alice");
            var rsp = WaitFor(() => fx.App.ChatData.SelectMany(d => d.Item3).FirstOrDefault(r => r.RequestID == req.ID));
            // The ack is matched to the very same request object, which is then marked ACKed.
            Assert.Same(req, rsp.Request);
            Assert.True(req.ACKed);

            var toBob = WaitFor(() => Messages.FirstOrDefault(m => m.Content == "hi bob"));
            var toAlice = WaitFor(() => Messages.FirstOrDefault(m => m.Content == "hi alice"));
            Assert.Equal(("alice", "bob"), (toBob.SenderName, toBob.RecipientName));
            Assert.Equal(("bob", "alice"), (toAlice.SenderName, toAlice.RecipientName));
            // A direct message's tab is keyed by the other party, so both directions land in tab
            // (0, 2).
            Assert.Equal(Tuple.Create((byte)0, 2L), toBob.GetTabID());
            Assert.Equal(Tuple.Create((byte)0, 2L), toAlice.GetTabID());
        }

        [Fact]
        public void GetChatArchiveBringsTheSpanAskedFor()
        {
            SignOut();
            // Chat stays off for this whole session, so the post below can reach ChatData only
            // through the archive calls.
            Client.EnableChat = false;
            try
            {
                SignIn("alice");
                // Calls left from an earlier session are served first.
                Assert.True(Wait(() => Client.GetQueueDepth() == 0));
                Thread.Sleep(50);
                fx.Call("fn", "chtx", "token", fx.TokenOf("bob"), "recip_type", "1", "recip_id", "20", "content", "for the archive");
                int before = fx.App.ChatData.Count;
                // Each archive call adds one ChatData entry, in call order: the first covers an
                // hour from second 1000 and comes back empty, the second spans 120 seconds from a
                // minute ago and holds bob's post.
                Client.GetChatArchive(1000, 3600);
                Client.GetChatArchive(Now() - 60, 120);
                Assert.True(Wait(() => fx.App.ChatData.Count >= before + 2));
                var sets = fx.App.ChatData.Skip(before).ToList();
                Assert.Empty(sets[0].Item1);
                Assert.Contains(sets[1].Item1, m => m.Content == "for the archive" && m.SenderName == "bob" && m.RecipientID == 20);
            }
            finally
            {
                SignOut();
                // Turned back on only after signing out, so the next session runs with chat again.
                Client.EnableChat = true;
            }
        }

        [Fact]
        public void SharedFixesReachTheTrackerLiveAndFromTheArchive()
        {
            SignIn("alice");
            var sets = new ConcurrentQueue<ALPACASPositionSet>();
            // Creating a tracker for group 10 puts it in ActiveTrackers in place of the one made
            // at sign-in.
            var tracker = Tracker.CreateTracker(10, sets.Enqueue);
            Assert.Same(Client.ActiveTrackers[10], tracker);
            uint now = Now();
            // The shared location comes back through the tracker's callback, labelled with the
            // user's name and the short label ALI.
            Client.ShareLocation(now, 35.25, -97.5, 370, 12, 90);
            var fix = WaitFor(() => sets.SelectMany(s => s.Positions).FirstOrDefault(p => p.Time == now && p.Latitude == 35.25));
            Assert.Equal(("alice", "ALI", -97.5, 370f), (fix.Label, fix.ShortLabel, fix.Longitude, fix.Altitude));

            // Two hours back is outside the live poll's hour, so only the archive brings it.
            Client.ShareLocation(now - 7200, 34.5, -98.5, 300, 0, 0);
            // Asks for 200 seconds starting at now - 7300, which covers the position at now -
            // 7200.
            Client.GetTrackingArchive(now - 7300, 200);
            var old = WaitFor(() => sets.SelectMany(s => s.Positions).FirstOrDefault(p => p.Time == now - 7200));
            Assert.Equal((34.5, -98.5), (old.Latitude, old.Longitude));
            Assert.DoesNotContain(fx.App.Calls, c => c.EndsWith("txgn fault"));
        }

        /// <summary>
        /// Only the sequence number, label, style index and time vary; the other fields are fixed.
        /// </summary>
        static ALPACASPosition P(long seq, long label, int style, uint time) { return new ALPACASPosition(seq, label, style, 35, -97, 0, time, 10); }

        [Fact]
        public void PositionSetsSplitByGroupAndTrackersKeepOrderAndDropRepeats()
        {
            SignOut();
            var set = new ALPACASPositionSet {
                Styles = new[] { 10L, 11L, 12L }.Select(g => new ALPACASGroupStyle(g, ALPACASShapeType.Circle, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0)).ToArray(),
                Positions = new[] { P(1, 1, 0, 100), P(2, 1, 1, 110), P(3, 2, 0, 120) } };
            // A position's style is an index into Styles, so style 0 means group 10: sequence
            // numbers 1 and 3 use it.
            var g10 = set.GetGroup(10);
            Assert.Equal(new long[] { 1, 3 }, g10.Positions.Select(p => p.SequenceNumber));
            // TBgn is the earliest time, 100; TEnd 130 is the latest time, 120, plus 10.
            Assert.Equal((100u, 130u), (g10.TBgn, g10.TEnd));
            // Group 12 has a style but no positions and gives null; group 99 has no style and
            // throws a plain Exception, since Assert.Throws matches the exact type.
            Assert.Null(set.GetGroup(12));
            Assert.Throws<Exception>(() => set.GetGroup(99));
            Assert.Equal(new long[] { 10, 11 }, set.Split().Keys);

            var batches = new List<ALPACASPositionSet>();
            var tracker = Tracker.CreateTracker(99, batches.Add);
            tracker.UpdatePositions(new ALPACASPositionSet { Positions = new[] { P(5, 2, 0, 100), P(6, 1, 0, 300), P(7, 1, 0, 200) } });
            // Positions are ordered by label, then by time within a label: label 1 has 7 at 200
            // and 6 at 300, then label 2 has 5 at 100.
            Assert.Equal(new long[] { 7, 6, 5 }, tracker.Positions.Select(p => p.SequenceNumber));
            tracker.UpdatePositions(new ALPACASPositionSet { Positions = new[] { P(6, 1, 0, 300), P(7, 1, 0, 200), P(8, 2, 0, 50) } });
            // The repeats 6 and 7 are dropped by sequence number, and 8 at time 50 goes before 5
            // within label 2, while the callback's second batch holds only the new 8.
            Assert.Equal(new long[] { 7, 6, 8, 5 }, tracker.Positions.Select(p => p.SequenceNumber));
            Assert.Equal(8, tracker.LastSequenceNumber);
            Assert.Equal(new long[] { 8 }, batches[1].Positions.Select(p => p.SequenceNumber));

            // Another group's tracker keeps its own last set, and TEnd follows the latest time, not the last label's.
            Tracker.CreateTracker(98, null).UpdatePositions(new ALPACASPositionSet { Positions = new[] { P(9, 3, 0, 400) } });
            tracker.UpdateGeometry();
            Assert.Equal(new long[] { 7, 6, 8, 5 }, batches.Last().Positions.Select(p => p.SequenceNumber));
            // The latest of this tracker's times 200, 300, 50 and 100 is 300, and 300 + 3600 gives
            // TEnd.
            Assert.Equal(300u + 3600, batches.Last().TEnd);
        }

        [Fact]
        public void DeploymentsAndAnnotationsRoundTripThroughTheGroup()
        {
            SignIn("alice");
            const string layout = "<layout><probe id=\"1\" name=\"a & b\"/></layout>";
            Client.ShareDeployment(20, "Layout A", Encoding.ASCII.GetBytes(layout), "hash");
            // The share is announced in the group as "deployment <id>: Layout A", and IdIn takes
            // the ID from that message.
            long id = IdIn(WaitFor(() => Messages.FirstOrDefault(m => m.Content.StartsWith("deployment ") && m.Content.EndsWith(": Layout A"))));
            Client.RetrieveDeployment(id, "Layout A");
            // The layout text, with its ampersand and quotes, must come back exactly.
            Assert.True(Wait(() => fx.App.Layouts.Contains((id, "Layout A", layout))));

            // Includes zero, values at and above 0x80, and the '&', '+' and space that form
            // encoding treats specially, and all of them must come back unchanged.
            var bytes = new byte[] { 0, 1, 0x7f, 0x80, 0xe9, 0xff, (byte)'&', (byte)'+', (byte)' ' };
            Client.ShareAnnotation(20, "Note", bytes);
            long aid = IdIn(WaitFor(() => Messages.FirstOrDefault(m => m.Content.StartsWith("annotation ") && m.Content.EndsWith(": Note"))));
            Client.RetrieveAnnotation(aid);
            Assert.Equal(bytes, WaitFor(() => fx.App.Annotations.Where(a => a.Item1 == aid).Select(a => a.Item2).FirstOrDefault()));

            Client.RetractAnnotation(aid);
            // The retraction is announced in the group as "annotation <id> retracted".
            WaitFor(() => Messages.FirstOrDefault(m => m.Content == "annotation " + aid + " retracted"));
        }

        [Fact]
        public void ShareCallsReachTheGroupAsChat()
        {
            SignIn("alice");
            Client.ShareInstrumentDeployment(21, "P1", 35.5, -97.25);
            Client.ShareInstrumentRetrieval(21, "P1");
            Client.ShareRadarDeployment(21, "R1", 36, -98);
            Client.ShareRadarRemoval(21, "R1");
            Client.ShareMesonetDeployment(21, "M1", 34.75, -99.5);
            Client.ShareMesonetRemoval(21, "M1");
            Client.ShareNonmesonetDeployment(21, "N1", 33.5, -100);
            Client.ShareNonmesonetRemoval(21, "N1");
            Client.ShareDeploymentClear(21);
            // Whole-number coordinates print without decimals, as 36 and -100.
            var expected = new[] { "instrument deployed: P1 at 35.5, -97.25", "instrument retrieved: P1", "radar deployed: R1 at 36, -98",
                "radar removed: R1", "mesonet site deployed: M1 at 34.75, -99.5", "mesonet site removed: M1",
                "non-mesonet site deployed: N1 at 33.5, -100", "non-mesonet site removed: N1", "deployments cleared" };
            // Keeps group messages to 21, counts a message delivered more than once only once, and
            // orders by message ID, so the texts must appear in the order of the share calls.
            Func<string[]> inGroup = () => Messages.Where(m => m.RecipientType == 1 && m.RecipientID == 21)
                .GroupBy(m => m.ID).OrderBy(g => g.Key).Select(g => g.First().Content).ToArray();
            Assert.True(Wait(() => inGroup().Length >= expected.Length));
            Assert.Equal(expected, inGroup());
        }

        [Fact]
        public void SignOutEndsTheWorkers()
        {
            SignIn("alice");
            int changes = StatusChanges();
            Client.SignOut();
            Assert.False(Client.Authenticated);
            Assert.Equal(changes + 1, StatusChanges());
            Assert.True(Wait(() => !ThreadManager.GetThreadList().Any(t => t.Contains("ALPACAS"))));
            int depth = Client.GetQueueDepth();
            // Signed out, the queued call is not served, so after the pause the depth is still one
            // higher.
            Client.GetTrackingArchive(0, 1);
            Thread.Sleep(100);
            Assert.Equal(depth + 1, Client.GetQueueDepth());
        }
    }
}
