/*
 * Checks the static Interface forwarders against a RecordingApplication that logs each call as a
 * text line and keeps its arguments. Interface.Initialize stores the application that later calls
 * are sent to. With null registered, Print is dropped, so only the call made after registering
 * appears in the log. The forwarder test then checks the order and format of the logged lines and
 * that arguments arrive unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GURU.Core.ALPACAS;
using Xunit;

namespace GURU.Core.Tests
{
    public class InterfaceTests
    {
        [Fact]
        public void PrintReachesTheRegisteredApplicationAndIsDroppedWithoutOne()
        {
            // Interface holds the application statically, so each test registers its own recorder
            // before calling.
            var app = new RecordingApplication();
            // Registering null first shows that Print then does nothing instead of failing.
            Interface.Initialize(null);
            Interface.Print("src", "dropped");
            Interface.Initialize(app);
            Interface.Print("src", "hello");
            Assert.Equal(new[] { "Print: src: hello" }, app.Calls);
        }

        [Fact]
        public void EachForwarderReachesItsMember()
        {
            var app = new RecordingApplication();
            Interface.Initialize(app);
            var messages = new List<ChatMessage>();
            Interface.PassChatData(messages, new List<ACKRequest>(), new List<ACKResponse>());
            Interface.ProcessDeploymentLayout(7, "layout", "contents");
            Interface.ProcessAnnotation(8, new byte[] { 1, 2 });
            Interface.AuthenticationStatusChanged();
            Interface.UpdateStatusLabel("status");
            Interface.RPG_UpdateStatus(true);
            Interface.RPG_BurstSent(2, new float[] { 1f });
            Interface.RPG_SolarObservation(new DateTime(2026, 3, 20), 1, 180f, 3.5f);

            Assert.Equal(new[] {
                "ALPACAS_ProcessChatData: 0",
                "ALPACAS_ProcessDeploymentLayout: 7 layout",
                "ALPACAS_ProcessAnnotation: 8",
                "ALPACAS_AuthenticationStatusChanged",
                "ALPACAS_UpdateStatusLabel: status",
                "RPG_UpdateStatus: True",
                "RPG_BurstSent: 2",
                "RPG_SolarObservation: 1" }, app.Calls);
            // Assert.Same proves that the chat list instance itself is handed on, not a copy.
            Assert.Same(messages, app.ChatData.Single().Item1);
            Assert.Equal("contents", app.Layouts.Single().Item3);
            Assert.Equal(new byte[] { 1, 2 }, app.Annotations.Single().Item2);
            // The time, byte channel, azimuth and peak reach the application as one tuple with
            // their values intact.
            Assert.Equal((new DateTime(2026, 3, 20), (byte)1, 180f, 3.5f), app.SolarObservations.Single());
        }
    }
}
