using System;
using System.Collections.Generic;

namespace GURU.Core
{
	public interface GURUApplication
	{
		// Message printing.
		void Print (string source, string message);

		// ALPACAS Callbacks.
    void ALPACAS_ProcessChatData(List<GURU.Core.ALPACAS.ChatMessage> messages, 
			List<GURU.Core.ALPACAS.ACKRequest> ack_requests, List<GURU.Core.ALPACAS.ACKResponse> ack_responses);
		void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents);
		void ALPACAS_AuthenticationStatusChanged();
		void ALPACAS_ProcessAnnotation (long ID, byte [] Annotation);
		void ALPACAS_UpdateStatusLabel (string Text);

		void RPG_UpdateStatus (bool Status);
		/// <summary>
		/// Frequency is passed as a raw byte and Burst holds the float samples.
		/// </summary>
		void RPG_BurstSent(byte Frequency, float[] Burst);
		void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value);

	}
}
