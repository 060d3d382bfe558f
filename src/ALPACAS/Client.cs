/*
 * Runs the signed-in session against the tracking and chat web API. Initialize restores a stored
 * token and Authenticate obtains a new one; either way GetUserPrivileges resets the shared caches
 * and counters and starts workers. PollTracking and PollChat enqueue periodic 'trak' and 'chrx'
 * calls. ProcessCallQueue takes one queued APICall per interval, posts it through CallAPI and
 * passes the reply to ProcessChatData, ProcessTrackingData or an Interface callback. The public
 * Send, Share and Retrieve methods only enqueue, so their results arrive later through that queue.
 * Workers exit when Authenticated goes false, UserID changes or privileges are loaded again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Net;
using System.Globalization;
using System.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using GURU.Core.Threading;

namespace GURU.Core.ALPACAS
{
    /// <summary>
    /// All state is static, so a process has one session.
    /// </summary>
    public static class Client
    {
        /// <summary>
        /// Set by a successful auth or privilege reply and cleared by SignOut. Every worker loop
        /// checks it on each pass.
        /// </summary>
        public static bool Authenticated = false;
        /// <summary>
        /// Read only inside GetUserPrivileges, so a change takes effect at the next privilege load.
        /// </summary>
        public static bool EnableChat = true;

        /// <summary>
        /// Taken from the first field of the privilege reply. Each worker compares it to the value
        /// it started with.
        /// </summary>
        public static long UserID = 0;
        public static string Username = "";
        /// <summary>
        /// Sent as the token field of every CallAPI request. When empty, Initialize skips
        /// validation.
        /// </summary>
        public static string Token = "";
        public static bool CanChat = false;
        public static bool CanAnnotate = false;
        public static bool CanTrack = false;

        public static bool RememberMe = false;
        /// <summary>
        /// Set by Initialize before ReadConfig. WriteConfig writes to the same path.
        /// </summary>
        private static string ConfigPath = "";

        /// <summary>
        /// Authenticate posts to this base plus "api.php", and annotation downloads use it as a
        /// prefix for the path the server returns.
        /// </summary>
        public static string PortalBase = "https://tracker-portal.example/";
        /// <summary>
        /// Target of every CallAPI post.
        /// </summary>
        public static string APIAddress = "https://tracker-api.example/api.php";

        /// <summary>
        /// Sleep between chrx enqueues in PollChat.
        /// </summary>
        public static int ChatPollInterval = 10000; // millisec
        /// <summary>
        /// Minimum gap between trak enqueues. PollTracking checks it every 50 ms.
        /// </summary>
        public static int TrackingPollInterval = 10000; // millisec
        public static int TelemetryInterval = 10000; // millisec
        /// <summary>
        /// Sleep after each queue step, whether or not a call ran. At the default 1000 ms, ten
        /// queued calls take at least ten seconds to send.
        /// </summary>
        public static int QueueProcessInterval = 1000; // millisec

        public delegate void MessagesReceivedCallback(List<ChatMessage> Messages);
        public static MessagesReceivedCallback RxCallback;

        /// <summary>
        /// Keyed by tracking group ID. ProcessTrackingData routes each group's positions here, and
        /// GetUserPrivileges clears and rebuilds it.
        /// </summary>
        public static Dictionary<long, Tracker> ActiveTrackers = new Dictionary<long, Tracker>();
        /// <summary>
        /// Kept in step with TrackingGroupNames: the same index holds one group's ID and name.
        /// </summary>
        public static List<long> TrackingGroupIDs;
        public static List<string> TrackingGroupNames;

        /// <summary>
        /// Kept in step with ChatGroupNames by index.
        /// </summary>
        public static List<long> ChatGroupIDs;
        public static List<string> ChatGroupNames;
        
        /// <summary>
        /// Each history has a list in arrival order and a by-ID dictionary. ProcessChatData adds to
        /// both together.
        /// </summary>
        public static List<ChatMessage> ChatMessageHistory = new List<ChatMessage>();
        public static Dictionary<long, ChatMessage> ChatMessageHistoryByID = new Dictionary<long, ChatMessage>();
        public static List<ACKRequest> ACKRequestHistory = new List<ACKRequest>();
        public static Dictionary<long, ACKRequest> ACKRequestHistoryByID = new Dictionary<long, ACKRequest>();
        public static List<ACKRequest> ACKResponseHistory = new List<ACKRequest>();
        public static Dictionary<long, ACKRequest> ACKResponseHistoryByID = new Dictionary<long, ACKRequest>();

        /// <summary>
        /// Highest accepted chat, ACK-request and ACK-response IDs. Every chat-type call sends them
        /// so the reply can bring newer items, and each privilege load resets them to zero.
        /// </summary>
        public static long ChatMessageSeqn = 0;
        public static long ACKRequestSeqn = 0;
        public static long ACKResponseSeqn = 0;

        /// <summary>
        /// Shared by all requests. Initialize sets its 30-second timeout.
        /// </summary>
        private static HttpClient http_client = new HttpClient();

        /// <summary>
        /// UTC time of the last trak enqueue.
        /// </summary>
        public static DateTime LastTrackingCheck = new DateTime(0);
        /// <summary>
        /// Highest position sequence number received, sent as seqn by PollTracking.
        /// </summary>
        private static long TrackingPosSeqn = 0;
        /// <summary>
        /// Counts privilege loads. Each load starts its own workers, and those of an earlier load end.
        /// </summary>
        private static int PrivilegeLoads = 0;

        /// <summary>
        /// RetrieveDeployment must store a name here before the dprx reply is processed, because
        /// that handler looks the name up by ID.
        /// </summary>
        public static Dictionary<long, string> DeploymentNamesByID = new Dictionary<long, string>();

        /// <summary>
        /// Filled by the public calls and the pollers from any thread, and drained by
        /// ProcessCallQueue.
        /// </summary>
        private static ConcurrentQueue<APICall> CallQueue = new ConcurrentQueue<APICall>();
        /// <summary>
        /// HTTP status of the last CallAPI, or 0 when the post or body read threw. It appears in
        /// the status label.
        /// </summary>
        private static Int16 LastHTTP = 0;

        /// <summary>
        /// The call order matters: the group lists must exist before GetUserPrivileges clears them.
        /// A stored token that fails validation is cleared in memory only; the config file is not
        /// rewritten here.
        /// </summary>
        public static void Initialize(string cfg_path, MessagesReceivedCallback rx_cb)
        {
            // Sets the process-wide protocol to TLS 1.2 before any request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            http_client.Timeout = new TimeSpan(0, 0, 30);
            http_client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; ALPACAS/1.0)");
            
            RxCallback = rx_cb;
            
            ConfigPath = cfg_path;
            // May set Username, Token and RememberMe from the config file.
            ReadConfig();
            
            // Created here because GetUserPrivileges calls Clear on them.
            TrackingGroupIDs = new List<long>();
            TrackingGroupNames = new List<string>();
            
            ChatGroupIDs = new List<long>();
            ChatGroupNames= new List<string>();
            
            // Perform API call to validate token and discover privileges.
            if (Token != "")
            {
                try
                {
                    GetUserPrivileges();
                    // A priv reply that is missing or not "ok:" leaves Authenticated false, so the
                    // stored token is dropped.
                    if (!Authenticated) { Token = ""; }
                }
                catch
                {
                    Token = "";
                }
            }
        }

        /// <summary>
        /// The file holds an Int32 format number, then the length-prefixed Username and Token
        /// strings and a bool. Any format other than 1 is skipped, and a missing or unreadable file
        /// leaves the current values because exceptions are swallowed.
        /// </summary>
        public static void ReadConfig()
        {
            try
            {
                // The using declaration disposes the reader and file at the end of the try, even
                // if a read throws.
                using var cfg_stream = new BinaryReader(new FileStream(ConfigPath, FileMode.Open));

                int format = cfg_stream.ReadInt32();

                if (format == 1)
                {
                    Username = cfg_stream.ReadString();
                    Token = cfg_stream.ReadString();
                    RememberMe = cfg_stream.ReadBoolean();
                }

                cfg_stream.Close();
            }
            catch { }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file. The write order must match the read order in
        /// ReadConfig. Errors are swallowed.
        /// </summary>
        public static void WriteConfig()
        {
            try
            {
                var cfg_stream = new BinaryWriter(new FileStream(ConfigPath, FileMode.Create));

                // File format
                cfg_stream.Write((Int32)1);

                // Values
                cfg_stream.Write(Username);
                cfg_stream.Write(Token);
                cfg_stream.Write(RememberMe);

                cfg_stream.Close();
            }
            catch { }
        }

        /// <summary>
        /// Returns null on success, otherwise short error text for the UI. The calling thread
        /// blocks until the request finishes or times out.
        /// </summary>
        public static string Authenticate(string username, string password, int remember)
        {
            // Build request content.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("fn", "auth"),
                new KeyValuePair<string, string>("user", username),
                new KeyValuePair<string, string>("pass", password),
                new KeyValuePair<string, string>("rmbr", remember.ToString())
            });

            Task<HttpResponseMessage> rx_task;
            
            // Transmit request.
            try
            {
                rx_task = http_client.PostAsync(PortalBase + "api.php", content);
                // Busy-waits in 1 ms sleeps. A post that fails or times out surfaces when Result
                // is read below.
                while (!rx_task.IsCompleted) { Thread.Sleep(1); }
            }
            catch
            {
                return "error connecting";
            }

            Task<string> body_task;
            
            // Retrieve response.
            try
            {
                // Reading Result rethrows a faulted or timed-out post, so both cases return "rx
                // error".
                body_task = rx_task.Result.Content.ReadAsStringAsync();
                while (!body_task.IsCompleted) { Thread.Sleep(1); }
            }
            catch
            {
                return "rx error";
            }

            // The reply is "state:data". Only the part between the first and second ':' is used as
            // data; a reply without ':' is returned whole as the error text.
            var rsp = body_task.Result.Split(":".ToCharArray());
            var state = rsp[0];
            var data = rsp.Length > 1 ? rsp[1] : rsp[0];

            // "err:unknown_user" returns "no such user", while "ok:abc123" stores abc123 as the
            // Token. An err code not in the switch falls through and is returned as it stands.
            if (state == "err")
            {
                switch (data)
                {
                    case "tls_required":
                        return "tls error";
                    case "bad_auth_request":
                        return "bad request";
                    case "internal_err":
                        return "server error";
                    case "unknown_user":
                        return "no such user";
                    case "incorrect_password":
                        return "wrong password";
                }
            }
            else if (state == "ok")
            {
                // The success path runs in order: store credentials, persist them, load privileges
                // and start workers, then tell the UI.
                Username = username;
                Token = data;
                RememberMe = remember > 0;
                Authenticated = true;

                // Write to config.
                WriteConfig();
                
                // Check for privileges.
                GetUserPrivileges();
                
                // Notify UI we've authenticated.
                Interface.AuthenticationStatusChanged();

                return null;
            }
            
            // Replies whose state is neither ok nor err return their data part, or the whole body
            // if it had no ':'.
            return data;
        }

        /// <summary>
        /// Blanks the stored token on disk as well. Workers see Authenticated false on their next
        /// pass and exit.
        /// </summary>
        public static void SignOut()
        {
            Token = "";
            Authenticated = false;
            WriteConfig();
            Interface.AuthenticationStatusChanged();
        }

        /// <summary>
        /// Resets the privileges and bumps PrivilegeLoads first, so workers from any earlier load
        /// leave their loops. It then reloads groups, clears all chat state and starts new workers.
        /// A priv reply of "42|1|0|1" gives UserID 42 with chat and tracking enabled and annotation
        /// disabled. A reply with fewer than four fields or non-numeric fields throws to the
        /// caller.
        /// </summary>
        public static void GetUserPrivileges()
        {
            CanChat = false;
            CanAnnotate = false;
            CanTrack = false;
            PrivilegeLoads++;

            // Get enabled suites. CallAPI returns null for a failed or non-ok call.
            var reply = CallAPI("priv");
            var result = reply != null ? Encoding.ASCII.GetString(reply) : null;

            // Parse the result to determine what the user can do.
            if (result != null)
            {
                var data = result.Split("|".ToCharArray());
                UserID = Convert.ToInt64(data[0]);
                CanChat = Convert.ToInt32(data[1]) > 0;
                CanAnnotate = Convert.ToInt32(data[2]) > 0;
                CanTrack = Convert.ToInt32(data[3]) > 0;
                Authenticated = true;
            }

            // Trackers from the previous user are cleared even when tracking is now disabled.
            TrackingGroupIDs.Clear();
            TrackingGroupNames.Clear();
            ActiveTrackers.Clear();
            if (CanTrack)
            {
                // Get visible tracking groups.
                reply = CallAPI("grps");
                result = reply != null ? Encoding.ASCII.GetString(reply) : null;

                // The reply lists groups as "name\id" entries joined by '|', for example "Team
                // A\7|Team B\9".
                if (result != null && result.Length > 0)
                {
                    foreach (string r in result.Split("|".ToCharArray()))
                    {
                        var grp = r.Split(@"\".ToCharArray());
                        var grp_id = Convert.ToInt64(grp[1]);

                        TrackingGroupNames.Add(grp[0]);
                        TrackingGroupIDs.Add(grp_id);

                        // Each registration also resets LastTrackingCheck, so the new tracking
                        // worker polls at once.
                        Tracker.CreateTracker(grp_id, null);
                    }
                }
                
                // A new tracking worker is started on every load. The previous one exits because
                // PrivilegeLoads no longer matches.
                Wrapper<bool> exit_trigger = new Wrapper<bool>();
			    ThreadManager.LaunchThread(new System.Threading.ThreadStart(Client.PollTracking), ref exit_trigger, "ALPACAS tracking", ThreadPriority.Normal);
            }

            // With the counters at zero, the next trak and chrx calls are not limited by earlier
            // sequence numbers.
            TrackingPosSeqn = 0;
            ChatMessageSeqn = 0;
            ACKRequestSeqn = 0;
            ACKResponseSeqn = 0;

            ChatGroupIDs.Clear();
            ChatGroupNames.Clear();
            ChatMessageHistory.Clear();
            ChatMessageHistoryByID.Clear();
            ACKRequestHistory.Clear();
            ACKRequestHistoryByID.Clear();
            ACKResponseHistory.Clear();
            ACKResponseHistoryByID.Clear();
            // Chat needs both the server privilege and the local EnableChat switch.
            if (CanChat && EnableChat)
            {
                // Get visible chat groups.
                reply = CallAPI("chgr");
                result = reply != null ? Encoding.ASCII.GetString(reply) : null;

                if (result != null && result.Length > 0)
                {
                    foreach (string r in result.Split("|".ToCharArray()))
                    {
                        var grp = r.Split(@"\".ToCharArray());

                        ChatGroupNames.Add(grp[0]);
                        ChatGroupIDs.Add(Convert.ToInt64(grp[1]));
                    }
                }

                // Start polling chat server.
                {
                    Wrapper<bool> exit_trigger = new Wrapper<bool>();
                    ThreadManager.LaunchThread(new System.Threading.ThreadStart(Client.PollChat), ref exit_trigger, "ALPACAS chat poller", ThreadPriority.Normal);
                }
            }
            
            // Start processing API calls in the call queue if needed.
            {
                // Always started, so queued calls from any feature get sent.
                Wrapper<bool> exit_trigger = new Wrapper<bool>();
			    ThreadManager.LaunchThread(new System.Threading.ThreadStart(ProcessCallQueue), ref exit_trigger, "ALPACAS call processor", ThreadPriority.Normal);
            }
        }

        /// <summary>
        /// Snapshots UserID and PrivilegeLoads and loops on a 50 ms tick, enqueueing a trak call
        /// whenever TrackingPollInterval has passed since LastTrackingCheck.
        /// </summary>
        public static void PollTracking()
        {
            var my_id = UserID;
            var my_load = PrivilegeLoads;

            while (Authenticated && my_id == UserID && my_load == PrivilegeLoads)
            {
                // See if we've hit our polling interval.
                if ((DateTime.UtcNow - LastTrackingCheck).TotalMilliseconds >= TrackingPollInterval)
                {
                    // Update the last check time.
                    LastTrackingCheck = DateTime.UtcNow;

                    // Need at least one active tracker in order to poll the tracking server.
                    if (ActiveTrackers.Count == 0) { continue; }

                    // Start polling with data we have now.
                    UInt32 start_time = (UInt32)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0) - new TimeSpan(1, 0, 0)).TotalSeconds;
                    // TrackingPosSeqn is read when the call is built, so a trak still waiting in
                    // the queue carries the older value.
                    PollTrackingGroups(TrackingPosSeqn, start_time);
                }

                // Tick.
                System.Threading.Thread.Sleep(50);

                // Check if thread termination is requested.
                if (GURU.Core.Threading.ThreadManager.TerminationRequested(Thread.CurrentThread)) { break; }
            }
        }

        /// <summary>
        /// Only enqueues; ProcessTrackingData handles the reply.
        /// </summary>
        public static void PollTrackingGroups(long SequenceNumber, UInt32 StartTime)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("time", StartTime.ToString());
            api_params.Add("seqn", SequenceNumber.ToString());
            CallQueue.Enqueue(new APICall("trak", api_params));
        }

        /// <summary>
        /// Sends seqn 0 instead of TrackingPosSeqn. The reply goes through ProcessTrackingData,
        /// which sets TrackingPosSeqn to the highest sequence number in that reply.
        /// </summary>
        public static void GetTrackingArchive(UInt32 StartTime, UInt32 Duration)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("time", StartTime.ToString());
            api_params.Add("duration", Duration.ToString());
            api_params.Add("seqn", "0");
            CallQueue.Enqueue(new APICall("trak", api_params));
        }

        /// <summary>
        /// The zero counters go only to the server. Replies pass through ProcessChatData, which
        /// keeps only messages with IDs above the current ChatMessageSeqn.
        /// </summary>
        public static void GetChatArchive(UInt32 StartTime, UInt32 Duration)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("time", StartTime.ToString());
            api_params.Add("duration", Duration.ToString());
            api_params.Add("msg_seqn", "0");
            api_params.Add("ack_req_seqn", "0");
            api_params.Add("ack_rsp_seqn", "0");
            CallQueue.Enqueue(new APICall("chrx", api_params));
        }

        /// <summary>
        /// Reads a signed binary tracking reply, builds an ALPACASPositionSet, advances
        /// TrackingPosSeqn and gives each group's positions to its tracker. A reply without the
        /// signature is ignored silently, and parse errors are printed, not thrown.
        /// </summary>
        private static void ProcessTrackingData(byte[] response)
        {
            var trak_buffer = new BinaryReader(new MemoryStream(response));

            try
            {
                // Check header signature.
                if (Enumerable.SequenceEqual(trak_buffer.ReadBytes(4), new byte[] { 0xfa, 0x52, 0x4d, 0x00 }))
                {
                    // Is this an ALPACAS tracking telemetry set?
                    if (new string(trak_buffer.ReadChars(4)) != "trak")
                    {
                        throw new Exception("unsupported content type");
                    }

                    // Is the format supported by this client?
                    if (trak_buffer.ReadInt32() != 1)
                    {
                        throw new Exception("unsupported version");
                    }

                    // Read position set data follows.
                    var pos_set = new ALPACASPositionSet();
                    pos_set.Type = (ALPACASPositionType)trak_buffer.ReadByte();
                    pos_set.TBgn = trak_buffer.ReadUInt32();
                    pos_set.TEnd = trak_buffer.ReadUInt32();
                    var num_styles = trak_buffer.ReadInt32();

                    // A count of zero styles, labels or positions ends parsing with nothing
                    // dispatched.
                    if (num_styles == 0) { trak_buffer.Close(); return; }
                    
                    pos_set.Styles = new ALPACASGroupStyle[num_styles];
                    for (int i = 0 ; i < num_styles ; i++)
                    {
                        // Each style record is an Int64 group ID, a shape byte, a Single marker
                        // size and nine colour bytes.
                        pos_set.Styles[i] = new ALPACASGroupStyle(
                            gid: trak_buffer.ReadInt64(),
                            shape: (ALPACASShapeType)trak_buffer.ReadByte(),
                            size: trak_buffer.ReadSingle(),
                            lc_r: trak_buffer.ReadByte(),
                            lc_g: trak_buffer.ReadByte(),
                            lc_b: trak_buffer.ReadByte(),
                            mc_r: trak_buffer.ReadByte(),
                            mc_g: trak_buffer.ReadByte(),
                            mc_b: trak_buffer.ReadByte(),
                            tc_r: trak_buffer.ReadByte(),
                            tc_g: trak_buffer.ReadByte(),
                            tc_b: trak_buffer.ReadByte()
                        );
                    }

                    var num_labels = trak_buffer.ReadInt32();
                    if (num_labels == 0) { trak_buffer.Close(); return; }
                    // Each label record is an Int64 index followed by two Int16-length-prefixed
                    // strings, full label then short label. For a repeated index the first one is
                    // kept.
                    pos_set.Labels = new Dictionary<long, string[]>(num_labels);
                    for (int ii = 0 ; ii < num_labels ; ii++)
                    {
                        var label_index = trak_buffer.ReadInt64();
                        var labels = new string[] { new string(trak_buffer.ReadChars(trak_buffer.ReadInt16())), 
                                                    new string(trak_buffer.ReadChars(trak_buffer.ReadInt16()))};
                        if (!pos_set.Labels.ContainsKey(label_index)) { pos_set.Labels.Add(label_index, labels); }
                    }

                    var num_pos = trak_buffer.ReadInt32();
                    if (num_pos == 0) { trak_buffer.Close(); return; }
                    pos_set.Positions = new ALPACASPosition[num_pos];
                    
                    for (int i = 0 ; i < num_pos ; i++)
                    {
                        // Each position record is 48 bytes, read in this order: Int64, Int64,
                        // Int32, Double, Double, Single, UInt32, UInt32. StyleIndex points into
                        // the Styles array read above.
                        pos_set.Positions[i] = new ALPACASPosition(
                            SequenceNumber: trak_buffer.ReadInt64(),
                            LabelIndex: trak_buffer.ReadInt64(),
                            StyleIndex: trak_buffer.ReadInt32(),
                            Latitude: trak_buffer.ReadDouble(),
                            Longitude: trak_buffer.ReadDouble(),
                            Altitude: trak_buffer.ReadSingle(),
                            Time: trak_buffer.ReadUInt32(),
                            Duration: trak_buffer.ReadUInt32());

                        // A LabelIndex missing from the label table throws KeyNotFoundException.
                        // The catch below prints it and nothing is dispatched.
                        pos_set.Positions[i].Label = pos_set.Labels[pos_set.Positions[i].LabelIndex][0];
                        pos_set.Positions[i].ShortLabel = pos_set.Labels[pos_set.Positions[i].LabelIndex][1];
                    }
                    // The next poll sends this value, so positions already received are not asked
                    // for again.
                    TrackingPosSeqn = pos_set.Positions.Select(x => x.SequenceNumber).Max();
                    Interface.Print("trak", "rx: " + pos_set.Positions.Length.ToString() + " pos / " + 
                        pos_set.Positions.Select(x => x.StyleIndex).Distinct().Count().ToString() + " grp");

                    trak_buffer.Close();

                    // Split produces one set per group that has positions, keyed by group ID to
                    // match ActiveTrackers.
                    foreach (var trk in pos_set.Split())
                    {
                        Tracker tracker;
                        ActiveTrackers.TryGetValue(trk.Key, out tracker);
                        tracker.UpdatePositions(trk.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Interface.Print("trak", "ex: " + ex.Message);
            }

            trak_buffer.Close();
        }

        /// <summary>
        /// Enqueues a chrx first and then sleeps, so polling starts at once. The counters are read
        /// at enqueue time, so while one chrx is still queued the next carries the same values.
        /// </summary>
        private static void PollChat()
        {
            var my_id = UserID;
            var my_load = PrivilegeLoads;

            while (Authenticated && my_id == UserID && my_load == PrivilegeLoads)
            {
                var api_params = new Dictionary<string, string>();
                api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
                api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
                api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
                CallQueue.Enqueue(new APICall("chrx", api_params));

                // Check if thread termination is requested.
                if (GURU.Core.Threading.ThreadManager.TerminationRequested(Thread.CurrentThread)) { break; }

                System.Threading.Thread.Sleep(ChatPollInterval);
            }
        }

        /// <summary>
        /// The reply is chat data and goes through ProcessChatData like any other chat call.
        /// </summary>
        public static void SendACK(long RequestID)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("request_id", RequestID.ToString());
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            CallQueue.Enqueue(new APICall("chak", api_params));
        }

        private static void AsyncSendACK(object StateInfo) { }

        /// <summary>
        /// The recipient type is sent as its byte value, so ChatTarget.Group becomes "1". The
        /// ack_req field is added only when ACKRequired is true.
        /// </summary>
        public static void SendChatMessage(ChatRecipient Target, string Content, bool ACKRequired = false)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("recip_type", Convert.ToByte(Target.TargetType).ToString());
            api_params.Add("recip_id", Target.TargetID.ToString());
            api_params.Add("content", Content);
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            if (ACKRequired) { api_params.Add("ack_req", "1"); }
            CallQueue.Enqueue(new APICall("chtx", api_params));
        }

        private static void AsyncSendChatMessage(object StateInfo) { }

        /// <summary>
        /// Checks the signature, tag and version, then verifies an MD5 over the payload before
        /// parsing users, messages, ACK requests and ACK responses. New items go into the histories
        /// and counters and are then passed to the UI together.
        /// </summary>
        private static void ProcessChatData(byte[] chat_data)
        {
            var chat_buffer = new BinaryReader(new MemoryStream(chat_data));

            try
            {
                // Check header signature.
                if (Enumerable.SequenceEqual(chat_buffer.ReadBytes(4), new byte[] { 0xfa, 0x52, 0x4d, 0x00 }))
                {
                    // Is this an ALPACAS chat telemetry set?
                    if (new string(chat_buffer.ReadChars(4)) != "chat")
                    {
                        throw new Exception("unsupported content type");
                    }

                    // Is the format supported by this client?
                    if (chat_buffer.ReadInt32() != 1)
                    {
                        throw new Exception("unsupported version");
                    }

                    // Payload length in bytes. The hash text that follows is a fixed 32
                    // characters.
                    var num_bytes = chat_buffer.ReadInt32();

                    // MD5 hash of message data.
                    var md5_hash = new string(chat_buffer.ReadChars(32));

                    // Read message data.
                    var msg_data = chat_buffer.ReadBytes(num_bytes);

                    // Check hash.
                    var byte_hash = MD5.Create().ComputeHash(msg_data);
                    string md5_str = "";
                    // Builds lowercase hex, so byte 0xAB becomes "ab". The string comparison is
                    // exact, so the sender must also use lowercase.
                    byte_hash.ToList().ForEach(x => { md5_str += x.ToString("x2"); } );

                    // Only process data if it matches its checksum.
                    if (md5_str == md5_hash)
                    {
                        Dictionary<Int64, string> user_id_map = new Dictionary<Int64, string>();
                        List<ChatMessage> new_messages = new List<ChatMessage>();
                        List<ACKRequest> new_requests = new List<ACKRequest>();
                        List<ACKResponse> new_responses = new List<ACKResponse>();

                        BinaryReader buff = new BinaryReader(new MemoryStream(msg_data));
                        try
                        {
                            // Read user IDs.
                            var num_uids = buff.ReadInt32();
                            for (int i = 0 ; i < num_uids ; i++)
                            {
                                Int64 uid = buff.ReadInt64();
                                UInt16 username_len = buff.ReadUInt16();
                                string username = new string(buff.ReadChars(username_len));
                                user_id_map.Add(uid, username);
                            }

                            // Parse messages.
                            var num_messages = buff.ReadInt32();
                            for (int i = 0 ; i < num_messages ; i++)
                            {
                                // Time.
                                var time_posted = buff.ReadInt64();
                                var msg_id = buff.ReadInt64();
                                // Seconds since the Unix epoch; it becomes Timestamp below, so
                                // 86400 maps to one day after the epoch.
                                var time_rx = buff.ReadUInt32();

                                // Source.
                                var sender_id = buff.ReadInt64();

                                // Target.
                                var recipient_type = buff.ReadByte();
                                var recipient_id = buff.ReadInt64();

                                // Content.
                                var msg_len = buff.ReadUInt32();
                                var message = "";
                                // A message longer than 10000 bytes is skipped, and the stream moves
                                // past its content to the next message.
                                if (msg_len > 10000) { buff.BaseStream.Seek(msg_len, SeekOrigin.Current); continue; }
                                if (msg_len > 0)
                                {
                                    var msg_byte_data = buff.ReadBytes((int)msg_len);
                                    message = Encoding.UTF8.GetString(msg_byte_data);
                                }

                                var new_message = new ChatMessage();

                                new_message.ID = msg_id;
                                new_message.Timestamp = (new DateTime(1970, 1, 1)).AddSeconds(Convert.ToDouble(time_rx));

                                new_message.SenderID = sender_id;
                                // A sender missing from the table gets a placeholder name, for
                                // example "USER42" for ID 42.
                                new_message.SenderName = user_id_map.ContainsKey(sender_id) ? user_id_map[sender_id] : 
                                                         "USER" + sender_id.ToString();

                                new_message.RecipientType = recipient_type;
                                new_message.RecipientID = recipient_id;
                                // Only a user recipient gets a name, and that recipient must be in
                                // the user table or the lookup throws. The share calls here all
                                // go to a group.
                                if (new_message.RecipientType == (byte)ChatTarget.User) { new_message.RecipientName = user_id_map[recipient_id]; }

                                new_message.Content = message;

                                // ChatMessageSeqn moves to each accepted ID, so a lower ID after a
                                // higher one in the same reply is dropped. For IDs 5 then 3, only
                                // 5 is kept.
                                if (new_message.ID > ChatMessageSeqn && !ChatMessageHistoryByID.ContainsKey(new_message.ID))
                                {
                                    new_messages.Add(new_message);
                                    ChatMessageHistory.Add(new_message);
                                    ChatMessageHistoryByID.Add(new_message.ID, new_message);
                                    ChatMessageSeqn = new_message.ID;
                                }
                            }
                            if (num_messages > 0)
                            {
                                // Counts only newly accepted messages, so it can print 0 when
                                // every message was a repeat.
                                Interface.Print("chat", "rx: " + new_messages.Count.ToString() + " msg");
                            }

                            // Parse ACK requests.
                            var num_acks = buff.ReadInt32();
                            for (int i = 0 ; i < num_acks ; i++)
                            {
                                var req_id = buff.ReadInt64();
                                var msg_id = buff.ReadInt64();
                                var rcp_id = buff.ReadInt64();

                                var new_req = new ACKRequest();
                                new_req.ID = req_id;
                                new_req.MessageID = msg_id;
                                new_req.RecipientID = rcp_id;
                                // The recipient must be in the user table or the lookup throws.
                                new_req.RecipientName = user_id_map[new_req.RecipientID];

                                // A request for a message not in history, or at or below
                                // ACKRequestSeqn, is dropped and does not advance the counter.
                                if (ChatMessageHistoryByID.ContainsKey(new_req.MessageID) && new_req.ID > ACKRequestSeqn)
                                {
                                    new_req.Message = ChatMessageHistoryByID[new_req.MessageID];
                                    // The first request seen for a message marks it as needing
                                    // ACKs and creates its request list.
                                    if (!new_req.Message.ACKRequired) { new_req.Message.ACKRequired = true; new_req.Message.ACKRequests = new List<ACKRequest>(); }
                                    new_req.Message.ACKRequests.Add(new_req);

                                    new_requests.Add(new_req);
                                    ACKRequestHistory.Add(new_req);
                                    ACKRequestHistoryByID.Add(new_req.ID, new_req);
                                    ACKRequestSeqn = new_req.ID;
                                }
                            }

                            // Read ACK responses.
                            var num_responses = buff.ReadInt32();
                            for (int i = 0 ; i < num_responses ; i++)
                            {
                                var res_id = buff.ReadInt64();
                                var req_id = buff.ReadInt64();

                                var new_resp = new ACKResponse();
                                new_resp.ID = res_id;
                                new_resp.RequestID = req_id;

                                ACKRequest matching_req = null;
                                // Marks the matching request as ACKed. Responses to unknown
                                // requests are not passed on.
                                if (ACKRequestHistoryByID.TryGetValue(new_resp.RequestID, out matching_req))
                                {
                                    new_resp.Request = matching_req;
                                    matching_req.ACKed = true;
                                }
                                if (new_resp.Request != null) { new_responses.Add(new_resp); }

                                // Advances for every response, matched or not, so the same
                                // responses are not asked for again.
                                if (new_resp.ID > ACKResponseSeqn) { ACKResponseSeqn = new_resp.ID; }
                            }

                            // Pass new messages and ACK operations to the main UI.
                            Interface.PassChatData(new_messages, new_requests, new_responses);
                        }
                        catch (Exception ex)
                        {
                            Interface.Print("chat", "ex: " + ex.Message);
                        }

                        buff.Close();
                    }
                    else
                    {
                        Interface.Print("chat", "ex: hash fail");
                    }
                }
            }
            catch (Exception ex)
            {
                Interface.Print("chat-rx", "ex: " + ex.Message);
            }

            chat_buffer.Close();
        }

        /// <summary>
        /// Only the first name given for an ID is stored; later calls with another name keep the
        /// old one.
        /// </summary>
        public static void RetrieveDeployment(long ID, string Name)
        {
            if (!DeploymentNamesByID.ContainsKey(ID)) { DeploymentNamesByID.Add(ID, Name); }

            var api_params = new Dictionary<string, string>();
            api_params.Add("depl_id", ID.ToString());
            CallQueue.Enqueue(new APICall("dprx", api_params));
        }

        private static void RetrieveDeploymentAsync(object StateInfo) { }

        /// <summary>
        /// The reply is a download path, handled by the anrx case in ProcessCallQueue.
        /// </summary>
        public static void RetrieveAnnotation(long ID)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("anno_id", ID.ToString());
            CallQueue.Enqueue(new APICall("anrx", api_params));
        }

        private static void RetrieveAnnotationAsync(object StateInfo) { }

        /// <summary>
        /// Each byte becomes the char with the same code, so 0xFF becomes U+00FF and the data can
        /// travel as a form field. The recipient type is always Group.
        /// </summary>
        public static void ShareDeployment(long RecipientID, string Name, byte[] Deployment, string Hash)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("depl_name", Name);
            api_params.Add("hash", Hash);
            api_params.Add("deployment", new string(Deployment.Select( x => (char)x ).ToArray()));
            CallQueue.Enqueue(new APICall("dptx", api_params));
        }

        private static void ShareDeploymentAsync(object StateInfo) { }

        /// <summary>
        /// Encodes bytes the same way as ShareDeployment and also always targets a group.
        /// </summary>
        public static void ShareAnnotation(long RecipientID, string Name, byte[] Annotation)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("anno_name", Name);
            api_params.Add("annotation", new string(Annotation.Select( x => (char)x ).ToArray()));
            CallQueue.Enqueue(new APICall("antx", api_params));
        }

        /// <summary>
        /// Sends only the annotation ID with the chat counters, with no recipient fields.
        /// </summary>
        public static void RetractAnnotation(long AnnotationID)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("anno_id", AnnotationID.ToString());
            CallQueue.Enqueue(new APICall("ancl", api_params));
        }

        private static void ShareAnnotationAsync(object StateInfo) { }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator, so 35.5 is sent as "35.5" in every
        /// locale.
        /// </summary>
        public static void ShareInstrumentDeployment(long RecipientID, string Name, double Latitude, double Longitude)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            api_params.Add("latitude", Latitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("longitude", Longitude.ToString(CultureInfo.InvariantCulture));
            CallQueue.Enqueue(new APICall("dpad", api_params));
        }

        /// <summary>
        /// Same group-targeted chat fields as the deployment share, with no coordinates.
        /// </summary>
        public static void ShareInstrumentRetrieval(long RecipientID, string Name)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            CallQueue.Enqueue(new APICall("dprm", api_params));
        }

        /// <summary>
        /// Same fields as ShareInstrumentDeployment, sent under a different function code.
        /// </summary>
        public static void ShareRadarDeployment(long RecipientID, string Name, double Latitude, double Longitude)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            api_params.Add("latitude", Latitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("longitude", Longitude.ToString(CultureInfo.InvariantCulture));
            CallQueue.Enqueue(new APICall("rdad", api_params));
        }

        /// <summary>
        /// Same fields as ShareInstrumentRetrieval, sent under a different function code.
        /// </summary>
        public static void ShareRadarRemoval(long RecipientID, string Name)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            CallQueue.Enqueue(new APICall("rdrm", api_params));
        }

        /// <summary>
        /// Uses the same parameter layout as ShareInstrumentDeployment.
        /// </summary>
        public static void ShareMesonetDeployment(long RecipientID, string Name, double Latitude, double Longitude)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            api_params.Add("latitude", Latitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("longitude", Longitude.ToString(CultureInfo.InvariantCulture));
            CallQueue.Enqueue(new APICall("mnad", api_params));
        }

        /// <summary>
        /// Uses the same parameter layout as ShareInstrumentRetrieval.
        /// </summary>
        public static void ShareMesonetRemoval(long RecipientID, string Name)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            CallQueue.Enqueue(new APICall("mnrm", api_params));
        }

        /// <summary>
        /// Uses the same parameter layout as ShareInstrumentDeployment.
        /// </summary>
        public static void ShareNonmesonetDeployment(long RecipientID, string Name, double Latitude, double Longitude)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            api_params.Add("latitude", Latitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("longitude", Longitude.ToString(CultureInfo.InvariantCulture));
            CallQueue.Enqueue(new APICall("nmad", api_params));
        }

        /// <summary>
        /// Uses the same parameter layout as ShareInstrumentRetrieval.
        /// </summary>
        public static void ShareNonmesonetRemoval(long RecipientID, string Name)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            api_params.Add("content", Name);
            CallQueue.Enqueue(new APICall("nmrm", api_params));
        }

        /// <summary>
        /// Sends only the group target and the chat counters.
        /// </summary>
        public static void ShareDeploymentClear(long RecipientID)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("msg_seqn", ChatMessageSeqn.ToString());
            api_params.Add("ack_req_seqn", ACKRequestSeqn.ToString());
            api_params.Add("ack_rsp_seqn", ACKResponseSeqn.ToString());
            api_params.Add("recip_type", Convert.ToByte(ChatTarget.Group).ToString());
            api_params.Add("recip_id", RecipientID.ToString());
            CallQueue.Enqueue(new APICall("dpcl", api_params));
        }

        /// <summary>
        /// The txgn reply is not parsed. A failed send is requeued like any non-poll call.
        /// </summary>
        public static void ShareLocation(UInt32 FixTime, double Latitude, double Longitude, double Altitude, double Speed, double Heading)
        {
            var api_params = new Dictionary<string, string>();
            api_params.Add("tst", FixTime.ToString());
            api_params.Add("lat", Latitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("lon", Longitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("alt", Altitude.ToString(CultureInfo.InvariantCulture));
            api_params.Add("tid", "GURU2");
            api_params.Add("cog", Heading.ToString(CultureInfo.InvariantCulture));
            api_params.Add("vel", Speed.ToString(CultureInfo.InvariantCulture));
            CallQueue.Enqueue(new APICall("txgn", api_params));
        }

        /// <summary>
        /// A call already dequeued and in flight is not counted.
        /// </summary>
        public static int GetQueueDepth()
        {
            return CallQueue.Count;
        }

        private static void ProcessCallQueue()
        {
            var my_id = UserID;
            var my_load = PrivilegeLoads;

            // The loop runs until sign-out clears Authenticated or privileges are loaded again.
            // my_id and my_load are captured at start, so a thread from an earlier login exits after
            // the next sign-in.
            while (Authenticated && my_id == UserID && my_load == PrivilegeLoads)
            {
                // See if we have an API call in the queue.
                APICall next_call;
                // At most one call is taken per loop, followed by the QueueProcessInterval sleep.
                var dequeued = CallQueue.TryDequeue(out next_call);

                byte[] response = null;
                if (dequeued)
                {
                    next_call.Attempts += 1;
                    next_call.LastAttempt = DateTime.UtcNow;
                    
                    Interface.UpdateStatusLabel("ALPACAS: " + next_call.Function);
                    // Blocks until the post finishes or the 30-second timeout. It returns null on
                    // transport errors and on any reply not starting with "ok:".
                    response = CallAPI(next_call.Function, next_call.APIParams);
                    if (response == null)
                    {
                        // Retry later if error occurred
                        if (next_call.Function != "chrx" && next_call.Function != "trak")
                        {
                            CallQueue.Enqueue(next_call);
                        }
                        Interface.UpdateStatusLabel("ALPACAS: " + next_call.Function + " / " + LastHTTP.ToString());
                    }
                    else
                    {
                        try
                        {
                            // All of these functions reply with a chat data block.
                            switch (next_call.Function)
                            {
                                case "chtx":
                                case "chrx":
                                case "chak":
                                case "dptx":
                                case "antx":
                                case "ancl":
                                case "dpad":
                                case "dprm":
                                case "rdad":
                                case "rdrm":
                                case "mnad":
                                case "mnrm":
                                case "nmad":
                                case "nmrm":
                                case "dpcl":
                                    if (response != null) { ProcessChatData(response); }
                                    break;

                                case "trak":
                                    if (response != null) { ProcessTrackingData(response); }
                                    break;

                                case "txgn":
                                    break;

                                case "anrx":
                                    // parse response and fetch file
                                    string url = PortalBase + Encoding.ASCII.GetString(response);
                                    byte[] zipped_data;
                                    using (WebClient webClient = new WebClient()) { zipped_data = webClient.DownloadData(url); }

                                    // Byte mangle to convert the downloaded text to a .Net byte array.
                                    byte[] compressed_data =  Encoding.UTF8.GetString(zipped_data).Select(x => (byte)x).ToArray();
                                    // The annotation ID is read back from the call's own
                                    // parameters.
                                    Interface.ProcessAnnotation(
                                        Convert.ToInt64(next_call.APIParams["anno_id"]),
                                        compressed_data
                                    );
                                    break;

                                case "dprx":
                                    // parse response and fetch file
                                    long depl_id = Convert.ToInt64(next_call.APIParams["depl_id"]);
                                    // Throws if RetrieveDeployment did not register a name for
                                    // this ID; the catch then shows a fault label.
                                    Interface.ProcessDeploymentLayout(
                                        depl_id, 
                                        DeploymentNamesByID[depl_id], 
                                        Encoding.ASCII.GetString(response));
                                    break;

                                // These functions are called directly through CallAPI and are
                                // never queued, so reaching this case counts as a fault.
                                case "auth":
                                case "priv":
                                case "grps":
                                case "chgr":
                                    throw new Exception("Unsupported API call in queue.");

                                default:
                                    throw new Exception("Unsupported API call.");
                            }

                            // Mark API call as completed.
                            next_call.Complete = true;
                            next_call.CompletionTime = DateTime.UtcNow;
                        }
                        catch
                        {
                            Interface.UpdateStatusLabel("ALPACAS: " + next_call.Function + " fault");
                        }
                    }
                    // Overwrites both earlier labels with the function and the last HTTP status.
                    Interface.UpdateStatusLabel("ALPACAS: " + next_call.Function + " " + LastHTTP.ToString());
                }
                
                System.Threading.Thread.Sleep(QueueProcessInterval);
            }
        }

        /// <summary>
        /// Posts the form fields token, fn and any extra parameters, then returns the body bytes
        /// after an "ok:" prefix, or null on transport failure or any other prefix. A parameter
        /// named "token" or "fn" makes Add throw.
        /// </summary>
        private static byte[] CallAPI(string function, Dictionary<string, string> api_params = null)
        {
            // Construct API content.
            
            // Add credentials.
            var content_dict = new Dictionary<string, string> { {"token", Token}, {"fn", function} };

            // Add API call-specific parameters if needed.
            if (api_params != null) { foreach (KeyValuePair<string, string> p in api_params) { content_dict.Add(p.Key, p.Value); } }
            
            // Create API request.
            var content = new FormUrlEncodedContent(content_dict);

            // Attempt to execute API call.
            Task<HttpResponseMessage> rx_task;
            try
            {
                rx_task = http_client.PostAsync(APIAddress, content);
                // Busy-waits. A failed post surfaces when Result is read in the next block.
                while (!rx_task.IsCompleted) { Thread.Sleep(1); }
            }
            catch
            {
                LastHTTP = 0;
                return null;
            }
            
            // Get response as a byte stream.
            Task<Stream> stream_task;
            try
            {
                // Reading Result rethrows a faulted or timed-out post, so the call returns null
                // with LastHTTP 0.
                stream_task = rx_task.Result.Content.ReadAsStreamAsync();
                while (!stream_task.IsCompleted) { Thread.Sleep(1); }
            }
            catch
            {
                LastHTTP = 0;
                return null;
            }

            // Recorded whenever a body was obtained, including non-success status codes.
            LastHTTP = (Int16)rx_task.Result.StatusCode;
            
            // Extract response data into a byte buffer.
            Stream response_stream = stream_task.Result;
            var fresponse = new byte[response_stream.Length];
            response_stream.Read(fresponse, 0, fresponse.Length);
            response_stream.Close();

            var msg_stream = new MemoryStream(fresponse);
            var reader = new BinaryReader(msg_stream);

            var res_state = new string(reader.ReadChars(3));

            byte[] result = null;
            // A body of "ok:42|1|0|1" returns the bytes of "42|1|0|1". An "err:..." body returns
            // null, so callers never see the error text.
            if (res_state == "ok:") 
            { 
                // API call was successful.
                result = reader.ReadBytes(fresponse.Length - 3);
            }
            else 
            {
                // API call was not successful.
                msg_stream.Close();
            }
            
            return result;
        }
    }
}
