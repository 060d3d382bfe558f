/*
 * Declares the callbacks a host application implements to receive log text, chat and deployment
 * data, annotation bytes, authentication and status changes, and radar processor status, bursts
 * and solar observations.
 */
using System;
using System.Collections.Generic;
using GURU.Core.ALPACAS;

namespace GURU.Core
{
	public interface GURUApplication
	{
		void Print(String source, String message);

		void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses);
		void ALPACAS_ProcessDeploymentLayout(Int64 ID, String Name, String FileContents);
		void ALPACAS_AuthenticationStatusChanged();
		void ALPACAS_ProcessAnnotation(Int64 ID, Byte[] Annotation);
		void ALPACAS_UpdateStatusLabel(String Text);

		void RPG_UpdateStatus(Boolean Status);
		void RPG_BurstSent(Byte Frequency, Single[] Burst);
		void RPG_SolarObservation(DateTime Time, Byte Frequency, Single Azimuth, Single Value);
	}

}
