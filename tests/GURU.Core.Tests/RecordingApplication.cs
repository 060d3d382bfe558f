/*
 * Stands in for the application host during tests. Every GURUApplication callback appends one
 * "Member: arguments" line to Calls. Callbacks that carry data also queue their full arguments in
 * a typed queue, so a test can check both the order of calls and what each one delivered.
 * ConcurrentQueue lets callbacks on any thread enqueue without a lock while the test reads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GURU.Core;
using GURU.Core.ALPACAS;
using Xunit;

// Interface, Client and RPG are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GURU.Core.Tests
{
    /// <summary>A host for the tests: records each callback as "Member: arguments".</summary>
    public class RecordingApplication : GURUApplication
    {
        /// <summary>
        /// Holds one entry per callback, in arrival order across all members. Data-carrying entries
        /// keep only a short summary, such as a count, an ID or a frequency.
        /// </summary>
        public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();
        /// <summary>
        /// Holds the three lists as passed, not copies, so any later changes the caller makes to
        /// them show up here.
        /// </summary>
        public readonly ConcurrentQueue<(List<ChatMessage>, List<ACKRequest>, List<ACKResponse>)> ChatData =
            new ConcurrentQueue<(List<ChatMessage>, List<ACKRequest>, List<ACKResponse>)>();
        public readonly ConcurrentQueue<(long, string, string)> Layouts = new ConcurrentQueue<(long, string, string)>();
        public readonly ConcurrentQueue<(long, byte[])> Annotations = new ConcurrentQueue<(long, byte[])>();
        public readonly ConcurrentQueue<(DateTime, byte, float, float)> SolarObservations = new ConcurrentQueue<(DateTime, byte, float, float)>();
        public readonly ConcurrentQueue<(byte, float[])> Bursts = new ConcurrentQueue<(byte, float[])>();
        /// <summary>Responses the host adds to each chat set it is handed.</summary>
        public Func<List<ACKRequest>, IEnumerable<ACKResponse>> Respond;

        public void Print(String source, String message) { Calls.Enqueue("Print: " + source + ": " + message); }

        public void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
        {
            // Responses are added to the caller's own ack_responses list before that list is
            // queued, so the caller sees them on return and the recorded tuple includes them. If
            // Respond is null, the list is passed on untouched.
            if (Respond != null) ack_responses.AddRange(Respond(ack_requests));
            ChatData.Enqueue((messages, ack_requests, ack_responses));
            // Only the message count goes into Calls; the messages themselves are in ChatData.
            Calls.Enqueue("ALPACAS_ProcessChatData: " + messages.Count);
        }

        public void ALPACAS_ProcessDeploymentLayout(Int64 ID, String Name, String FileContents)
        {
            Layouts.Enqueue((ID, Name, FileContents));
            // The file contents are kept only in Layouts, not in the Calls summary.
            Calls.Enqueue("ALPACAS_ProcessDeploymentLayout: " + ID + " " + Name);
        }

        public void ALPACAS_AuthenticationStatusChanged() { Calls.Enqueue("ALPACAS_AuthenticationStatusChanged"); }

        public void ALPACAS_ProcessAnnotation(Int64 ID, Byte[] Annotation)
        {
            Annotations.Enqueue((ID, Annotation));
            Calls.Enqueue("ALPACAS_ProcessAnnotation: " + ID);
        }

        public void ALPACAS_UpdateStatusLabel(String Text) { Calls.Enqueue("ALPACAS_UpdateStatusLabel: " + Text); }

        public void RPG_UpdateStatus(Boolean Status) { Calls.Enqueue("RPG_UpdateStatus: " + Status); }

        public void RPG_BurstSent(Byte Frequency, Single[] Burst)
        {
            Bursts.Enqueue((Frequency, Burst));
            Calls.Enqueue("RPG_BurstSent: " + Frequency);
        }

        public void RPG_SolarObservation(DateTime Time, Byte Frequency, Single Azimuth, Single Value)
        {
            SolarObservations.Enqueue((Time, Frequency, Azimuth, Value));
            Calls.Enqueue("RPG_SolarObservation: " + Frequency);
        }
    }
}
