// Starts the library as a host would, signs in to an ALPACAS server, sends one chat message to the first
// chat group, prints what comes back and signs out.
// Usage: dotnet run --project example -- <server base, e.g. http://127.0.0.1:8090/> <user> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GURU.Core;
using GURU.Core.ALPACAS;
using GURU.Core.Threading;

/// <summary>
/// Implements the host callbacks by printing each call to the console, and turns the chat callback
/// into a signal that Main waits on to learn whether its own message came back.
/// </summary>
class ConsoleApplication : GURUApplication
{
    /// <summary>
    /// Main blocks on this for up to ten seconds after sending. The chat callback sets it once a
    /// received message has exactly the text in Sent.
    /// </summary>
    public readonly ManualResetEventSlim Echoed = new ManualResetEventSlim();
    public string Sent;

    public void Print(string source, string message) { Console.WriteLine("Print " + source + ": " + message); }

    public void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
    {
        Console.WriteLine("ProcessChatData: " + messages.Count + " messages, " + ack_requests.Count + " ACK requests, " + ack_responses.Count + " ACK responses");
        foreach (var m in messages)
        {
            // The + binds tighter than ??, so a message without a recipient name shows as "group
            // 7" for RecipientID 7. The "u" format prints the timestamp in universal sortable
            // form, ending in Z.
            Console.WriteLine("  #" + m.ID + " " + m.Timestamp.ToString("u") + " " + m.SenderName + " -> " + (m.RecipientName ?? "group " + m.RecipientID) + ": " + m.Content);
            // Sent carries the UTC time to the second, so a message with the same wording from a
            // run in another second does not match.
            if (m.Content == Sent) Echoed.Set();
        }
    }

    public void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents) { Console.WriteLine("ProcessDeploymentLayout: " + ID + " " + Name); }
    public void ALPACAS_AuthenticationStatusChanged() { Console.WriteLine("AuthenticationStatusChanged: " + (Client.Authenticated ? "signed in" : "signed out")); }
    public void ALPACAS_ProcessAnnotation(long ID, byte[] Annotation) { Console.WriteLine("ProcessAnnotation: " + ID + ", " + Annotation.Length + " bytes"); }
    public void ALPACAS_UpdateStatusLabel(string Text) { Console.WriteLine("UpdateStatusLabel: " + Text); }
    public void RPG_UpdateStatus(bool Status) { Console.WriteLine("RPG_UpdateStatus: " + Status); }
    public void RPG_BurstSent(byte Frequency, float[] Burst) { Console.WriteLine("RPG_BurstSent: " + Frequency); }
    public void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value) { Console.WriteLine("RPG_SolarObservation: " + Frequency); }

    static int Main(string[] args)
    {
        // Exit codes: 2 for a wrong argument count, 1 for a failed sign-in, no chat group or no
        // echo, and 0 once the message comes back.
        if (args.Length != 3) { Console.WriteLine("usage: Example <server base URL> <user> <password>"); return 2; }
        var app = new ConsoleApplication();
        Interface.Initialize(app);
        ThreadManager.Initialize();

        Client.PortalBase = args[0].TrimEnd('/') + "/";
        Client.APIAddress = Client.PortalBase + "api.php";
        Client.ChatPollInterval = 1000;
        Client.QueueProcessInterval = 100;
        Client.Initialize(Path.Combine(Path.GetTempPath(), "guru-example-alpacas.cfg"), null);

        // Error text on failure and null on success.
        string error = Client.Authenticate(args[1], args[2], 0);
        if (error != null) { Console.WriteLine("sign-in failed: " + error); return 1; }
        Console.WriteLine("signed in as " + Client.Username + " (id " + Client.UserID + "), chat groups: " + string.Join(", ", Client.ChatGroupNames));
        // The send below indexes ChatGroupIDs[0], so an empty list has to end the run first, and
        // signing out here keeps this path in step with the normal exit.
        if (Client.ChatGroupIDs.Count == 0) { Console.WriteLine("no chat group to write to"); Client.SignOut(); return 1; }

        // Sent is set before the send so that the callback can already match the echo.
        app.Sent = "Hello from the example at " + DateTime.UtcNow.ToString("u");
        Client.SendChatMessage(new ChatRecipient { TargetType = ChatTarget.Group, TargetID = Client.ChatGroupIDs[0] }, app.Sent);
        // Wait returns false when ten seconds pass without the echo.
        bool echoed = app.Echoed.Wait(TimeSpan.FromSeconds(10));
        Console.WriteLine(echoed ? "the message came back" : "the message did not come back");

        Client.SignOut();
        return echoed ? 0 : 1;
    }
}
