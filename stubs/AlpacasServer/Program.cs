// AlpacasServer: a stand-in replacement for the ALPACAS chat and tracking server, which cannot be had here.
// It is written from the calls the client in src/ALPACAS makes and the replies that client parses, and it
// answers only those calls. State is kept in memory; users and groups come from alpacas-users.txt beside the
// program. Sign-in is a plain stand-in: it checks the file's password and issues a random token.
// Usage: AlpacasServer <port> [data file]. It listens on http://127.0.0.1:<port>/, which is the portal base;
// the API address is that base plus "api.php".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AlpacasServer
{
    public class Server
    {
        class User { public long ID; public string Name, Password; public bool Chat, Annotate, Track; }
        class Group { public long ID; public string Name; public bool Tracking; public long[] Members; public byte Shape; public float Size; public byte[] Colours; }
        class Message { public long ID, Sender, Recipient; public byte RecipientType; public uint Time; public string Content; }
        class AckRequest { public long ID, Recipient; public Message Message; }
        class AckResponse { public long ID; public AckRequest Request; }
        class Fix { public long ID, Group, User; public double Lat, Lon; public float Alt; public uint Time; }
        class Item { public long ID, Group, Owner; public string Name, Content, Hash; }

        // The share calls, each posted to the group as a chat message.
        static readonly Dictionary<string, string> Shares = new Dictionary<string, string> {
            { "dpad", "instrument deployed" }, { "dprm", "instrument retrieved" }, { "rdad", "radar deployed" },
            { "rdrm", "radar removed" }, { "mnad", "mesonet site deployed" }, { "mnrm", "mesonet site removed" },
            { "nmad", "non-mesonet site deployed" }, { "nmrm", "non-mesonet site removed" }, { "dpcl", "deployments cleared" } };

        readonly Dictionary<long, User> users = new Dictionary<long, User>();
        readonly List<Group> groups = new List<Group>();
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly List<Message> messages = new List<Message>();
        readonly List<AckRequest> requests = new List<AckRequest>();
        readonly List<AckResponse> responses = new List<AckResponse>();
        readonly List<Fix> fixes = new List<Fix>();
        readonly Dictionary<long, Item> deployments = new Dictionary<long, Item>(), annotations = new Dictionary<long, Item>();
        readonly HttpListener listener = new HttpListener();
        long seq = 0; // one sequence for every id handed out, so ids only increase
        public TextWriter Log;

        public static void Main(string[] args)
        {
            var server = Start(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "alpacas-users.txt"));
            server.Log = Console.Out;
            Console.WriteLine("ALPACAS stand-in server on http://127.0.0.1:" + args[0] + "/ (Ctrl+C ends it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public static Server Start(int port, string dataFile)
        {
            var s = new Server();
            foreach (var line in File.ReadAllLines(dataFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var f = line.Split('|');
                if (f[0] == "user") s.users[long.Parse(f[1])] = new User { ID = long.Parse(f[1]), Name = f[2], Password = f[3], Chat = f[4] == "1", Annotate = f[5] == "1", Track = f[6] == "1" };
                else s.groups.Add(new Group { ID = long.Parse(f[1]), Name = f[2], Tracking = f[0] == "track", Members = f[3].Split(',').Select(long.Parse).ToArray(),
                    Shape = f.Length > 8 ? byte.Parse(f[4]) : (byte)0, Size = f.Length > 8 ? float.Parse(f[5], CultureInfo.InvariantCulture) : 0,
                    Colours = f.Length > 8 ? Convert.FromHexString(f[6] + f[7] + f[8]) : new byte[9] });
            }
            s.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            s.listener.Start();
            new Thread(s.Serve) { IsBackground = true }.Start();
            return s;
        }

        public void Stop() { listener.Close(); }

        // One request at a time, so the state needs no locks.
        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                byte[] reply;
                try { reply = Handle(ctx.Request, ctx.Response); }
                catch (InvalidDataException ex) { ctx.Response.StatusCode = 400; reply = Text("err:" + ex.Message); }
                catch (Exception ex) { ctx.Response.StatusCode = 500; reply = Text("err:internal_err"); Log?.WriteLine(ex); }
                try { ctx.Response.ContentLength64 = reply.Length; ctx.Response.OutputStream.Write(reply, 0, reply.Length); ctx.Response.Close(); } catch { }
            }
        }

        byte[] Handle(HttpListenerRequest rq, HttpListenerResponse rs)
        {
            if (rq.HttpMethod == "GET")
            {
                // The portal serves an annotation's text at the path anrx hands out.
                Item a;
                if (rq.Url.AbsolutePath.StartsWith("/annotations/") && annotations.TryGetValue(Num(rq.Url.AbsolutePath.Substring(13)), out a)) return Encoding.UTF8.GetBytes(a.Content);
                rs.StatusCode = 404;
                return new byte[0];
            }
            var f = new Dictionary<string, string>();
            foreach (var kv in new StreamReader(rq.InputStream).ReadToEnd().Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = kv.IndexOf('=');
                f[WebUtility.UrlDecode(i < 0 ? kv : kv.Substring(0, i))] = i < 0 ? "" : WebUtility.UrlDecode(kv.Substring(i + 1));
            }
            string fn = Get(f, "fn");
            if (fn == "auth")
            {
                string name = Get(f, "user"), pass = Get(f, "pass");
                Log?.WriteLine("auth " + name);
                if (name == "" || pass == "") return Text("err:bad_auth_request");
                var user = users.Values.FirstOrDefault(x => x.Name == name);
                if (user == null) return Text("err:unknown_user");
                if (user.Password != pass) return Text("err:incorrect_password");
                var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
                tokens[token] = user;
                return Text("ok:" + token);
            }
            User u;
            if (!tokens.TryGetValue(Get(f, "token"), out u)) { rs.StatusCode = 403; return Text("err:bad_token"); }
            Log?.WriteLine(fn + " " + u.Name);
            switch (fn)
            {
                case "priv":
                    return Text("ok:" + u.ID + "|" + (u.Chat ? 1 : 0) + "|" + (u.Annotate ? 1 : 0) + "|" + (u.Track ? 1 : 0));
                case "grps":
                case "chgr":
                    return Text("ok:" + string.Join("|", MyGroups(u, fn == "grps").Select(g => g.Name + "\\" + g.ID)));
                case "chtx":
                    var m = Post(u, f, Get(f, "content"));
                    if (Get(f, "ack_req") == "1")
                        foreach (var r in m.RecipientType == 0 ? new[] { m.Recipient } : groups.First(g => !g.Tracking && g.ID == m.Recipient).Members)
                            if (r != u.ID) requests.Add(new AckRequest { ID = ++seq, Recipient = r, Message = m });
                    break;
                case "chak":
                    var q = requests.FirstOrDefault(x => x.ID == Num(Get(f, "request_id")));
                    if (q != null && q.Recipient == u.ID && !responses.Any(x => x.Request == q)) responses.Add(new AckResponse { ID = ++seq, Request = q });
                    break;
                case "chrx":
                    break;
                case "dptx":
                case "antx":
                    bool depl = fn == "dptx";
                    var item = new Item { ID = ++seq, Group = Num(Get(f, "recip_id")), Owner = u.ID, Name = Get(f, depl ? "depl_name" : "anno_name"),
                        Content = Get(f, depl ? "deployment" : "annotation"), Hash = Get(f, "hash") };
                    Post(u, f, (depl ? "deployment " : "annotation ") + item.ID + ": " + item.Name);
                    (depl ? deployments : annotations)[item.ID] = item;
                    break;
                case "dprx":
                    // The contents go back as the bytes the client turned into characters 0 to 255.
                    return Text("ok:").Concat(Encoding.Latin1.GetBytes(Find(deployments, u, Get(f, "depl_id")).Content)).ToArray();
                case "anrx":
                    return Text("ok:annotations/" + Find(annotations, u, Get(f, "anno_id")).ID);
                case "ancl":
                    var a = Find(annotations, u, Get(f, "anno_id"));
                    if (a.Owner != u.ID) throw new InvalidDataException("not_owner");
                    annotations.Remove(a.ID);
                    Post(u.ID, 1, a.Group, "annotation " + a.ID + " retracted");
                    break;
                case "trak":
                    return TrackingSet(u, f);
                case "txgn":
                    foreach (var g in MyGroups(u, true))
                        fixes.Add(new Fix { ID = ++seq, Group = g.ID, User = u.ID, Time = (uint)Num(Get(f, "tst")), Lat = Dbl(f, "lat"), Lon = Dbl(f, "lon"), Alt = (float)Dbl(f, "alt") });
                    return Text("ok:" + seq);
                default:
                    if (!Shares.ContainsKey(fn)) throw new InvalidDataException("unknown_function");
                    string text = Shares[fn];
                    if (f.ContainsKey("content")) text += ": " + f["content"];
                    if (f.ContainsKey("latitude")) text += " at " + f["latitude"] + ", " + f["longitude"];
                    Post(u, f, text);
                    break;
            }
            return ChatSet(u, f);
        }

        IEnumerable<Group> MyGroups(User u, bool tracking) { return groups.Where(g => g.Tracking == tracking && g.Members.Contains(u.ID)); }

        // A deployment or annotation shared with one of the caller's chat groups.
        Item Find(Dictionary<long, Item> items, User u, string id)
        {
            Item it;
            if (!items.TryGetValue(Num(id), out it) || !MyGroups(u, false).Any(g => g.ID == it.Group)) throw new InvalidDataException("unknown_item");
            return it;
        }

        Message Post(User u, Dictionary<string, string> f, string content)
        {
            byte type = (byte)Num(Get(f, "recip_type"));
            long to = Num(Get(f, "recip_id"));
            if (type == 0 ? !users.ContainsKey(to) : !MyGroups(u, false).Any(g => g.ID == to)) throw new InvalidDataException("unknown_recipient");
            return Post(u.ID, type, to, content);
        }

        Message Post(long from, byte type, long to, string content)
        {
            // The client skips a message longer than 10000 bytes.
            if (Encoding.UTF8.GetByteCount(content) > 10000) throw new InvalidDataException("message_too_long");
            var m = new Message { ID = ++seq, Sender = from, RecipientType = type, Recipient = to, Time = Now(), Content = content };
            messages.Add(m);
            return m;
        }

        // "ok:", the signature, the content type and version 1; every field after it is little-endian.
        static BinaryWriter Head(MemoryStream o, string type)
        {
            var w = new BinaryWriter(o);
            w.Write(Text("ok:"));
            w.Write(new byte[] { 0xfa, 0x52, 0x4d, 0x00 });
            w.Write(Text(type));
            w.Write(1);
            return w;
        }

        // The caller's messages, ACK requests and ACK responses newer than the three sequence numbers sent (and
        // posted within time .. time + duration when time is sent), with a user table naming every user in them.
        byte[] ChatSet(User u, Dictionary<string, string> f)
        {
            uint t0 = (uint)Num(Get(f, "time")), t1 = f.ContainsKey("duration") ? t0 + (uint)Num(f["duration"]) : uint.MaxValue;
            Func<Message, bool> seen = m => m.Time >= t0 && m.Time <= t1 && (m.Sender == u.ID ||
                (m.RecipientType == 0 ? m.Recipient == u.ID : MyGroups(u, false).Any(g => g.ID == m.Recipient)));
            // ACK requests go to the message's sender and to the one asked.
            Func<AckRequest, bool> mine = r => seen(r.Message) && (r.Message.Sender == u.ID || r.Recipient == u.ID);
            var msgs = messages.Where(m => m.ID > Num(Get(f, "msg_seqn")) && seen(m)).ToList();
            var reqs = requests.Where(r => r.ID > Num(Get(f, "ack_req_seqn")) && mine(r)).ToList();
            var rsps = responses.Where(r => r.ID > Num(Get(f, "ack_rsp_seqn")) && mine(r.Request)).ToList();
            var named = new SortedSet<long>(msgs.Select(m => m.Sender).Concat(msgs.Where(m => m.RecipientType == 0).Select(m => m.Recipient))
                .Concat(reqs.Select(r => r.Recipient))) { u.ID };

            var p = new MemoryStream();
            var w = new BinaryWriter(p);
            w.Write(named.Count);
            foreach (var id in named) { w.Write(id); w.Write((ushort)users[id].Name.Length); w.Write(Text(users[id].Name)); }
            w.Write(msgs.Count);
            foreach (var m in msgs)
            {
                var c = Encoding.UTF8.GetBytes(m.Content);
                w.Write((long)m.Time); w.Write(m.ID); w.Write(m.Time); w.Write(m.Sender); w.Write(m.RecipientType); w.Write(m.Recipient);
                w.Write((uint)c.Length); w.Write(c);
            }
            w.Write(reqs.Count);
            foreach (var r in reqs) { w.Write(r.ID); w.Write(r.Message.ID); w.Write(r.Recipient); }
            w.Write(rsps.Count);
            foreach (var r in rsps) { w.Write(r.ID); w.Write(r.Request.ID); }
            var payload = p.ToArray();

            var o = new MemoryStream();
            var h = Head(o, "chat");
            h.Write(payload.Length);
            h.Write(Text(Convert.ToHexStringLower(MD5.HashData(payload))));
            h.Write(payload);
            return o.ToArray();
        }

        // Positions in the caller's tracking groups newer than seqn, from time on (up to time + duration when sent),
        // with those groups' styles and a label (name, short name) for each user; a position's style is its
        // group's index among the styles.
        byte[] TrackingSet(User u, Dictionary<string, string> f)
        {
            bool span = f.ContainsKey("duration");
            uint t0 = (uint)Num(Get(f, "time")), t1 = span ? t0 + (uint)Num(f["duration"]) : uint.MaxValue;
            var mine = MyGroups(u, true).ToList();
            var pos = fixes.Where(x => x.ID > Num(Get(f, "seqn")) && x.Time >= t0 && x.Time <= t1 && mine.Any(g => g.ID == x.Group)).ToList();

            var o = new MemoryStream();
            var w = Head(o, "trak");
            w.Write((byte)3); // Meso3D: latitude, longitude and altitude
            w.Write(t0);
            w.Write(span ? t1 : Now());
            w.Write(mine.Count);
            foreach (var g in mine) { w.Write(g.ID); w.Write(g.Shape); w.Write(g.Size); w.Write(g.Colours); }
            var labels = pos.Select(x => x.User).Distinct().ToList();
            w.Write(labels.Count);
            foreach (var id in labels)
            {
                string name = users[id].Name, brief = name.Substring(0, Math.Min(3, name.Length)).ToUpperInvariant();
                w.Write(id); w.Write((short)name.Length); w.Write(Text(name)); w.Write((short)brief.Length); w.Write(Text(brief));
            }
            w.Write(pos.Count);
            foreach (var x in pos)
            {
                w.Write(x.ID); w.Write(x.User); w.Write(mine.FindIndex(g => g.ID == x.Group));
                w.Write(x.Lat); w.Write(x.Lon); w.Write(x.Alt); w.Write(x.Time); w.Write(0u);
            }
            return o.ToArray();
        }

        static string Get(Dictionary<string, string> f, string key) { string v; return f.TryGetValue(key, out v) ? v : ""; }
        static long Num(string s) { long v; return long.TryParse(s, out v) ? v : 0; }
        static double Dbl(Dictionary<string, string> f, string key) { return double.Parse(Get(f, key), CultureInfo.InvariantCulture); }
        static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s); }
        static uint Now() { return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
    }
}
