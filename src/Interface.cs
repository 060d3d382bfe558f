using System;
using System.Collections.Generic;

using GURU.Core.ALPACAS;

namespace GURU.Core
    {
    /*! \brief	The shared facilities for communication from Core to other parts of the application.
     * 
     *  The Core project is designed to be an implementation of the GURU/PENGUIN spectropolarimetric inversion
     *  processing normally executed on a terminal computer inside instruments or simulators. Providing these
     *  services in a centralized project allows for parallel implementation and development of the applications
     *  layer and underlying services. Many aspects of the Core operations are dependent upon work being done
     *  in the Applications layer so separating these two tasks and working according to the defined interface
     *  allows these processes to remain agnostic to the other during simultaneous development, while still
     *  enabling integration when desired. Many of these operations require access to/from files and data on
     *  the computer where the application is running. Although much of this capability could be reconfigured
     *  to make use of abstraction for this kind of input/output, the facilities are already present and working
     *  in Ellipse and it would slow development significantly to re-engineer these operations. Instead, the
     *  interface allows for the execution of functions defined in the Application (such as a call to the Ellipse
     *  API function fUpdateStatusDSPLabel to put a message on the Ellipse Console) to be made without the requirement
     *  for the calling function to know any details about the application in which it is running. In the broadest
     *  sense, these functions act as a message-passing interface that does not convey data structures but instead
     *  provides a "Shared Bus", which both the Core and Apps know to expect and are prepared to make use of.
     *  
     */
    public static class Interface
	    {
        /// <summary>
        /// Null until Initialize runs. Only Print checks for that; every other forwarder below
        /// dereferences it directly, so Initialize must run before Core reports chat data, layouts,
        /// annotations, status or RPG events.
        /// </summary>
        private static GURUApplication Application;
        
		/*!	\brief	Called from either the Desktop or Ellipse Applications layer to register the presence of such a layer.
		 **/
		public static void Initialize(GURUApplication Application)
			    {
			        // Replaces any earlier registration, so the last application to call
			        // Initialize receives all later calls. Passing null sends Print back to
			        // silently dropping messages.
			        Interface.Application = Application;
			    }
		/*!	\brief	Called from Core and routed to the Application's Print function defined in GURUApplication.Interface.cs
		 **/
		public static void Print(string source, string message) 
			    {
                    // Print can be reached before any application registers, for example from
                    // ThreadManager debug output. Those messages are dropped instead of raising.
                    if (Application == null) { return; }
			        Application.Print(source, message);
			    }

		/*!	\brief	Called from Core and routed to the Application's PassChatData function defined in GURUApplication.Interface.cs
		 * 
         * \page CHAT2 Instrument Data Reception
		 *		Back in Core's ALPACAS, after receiving the first block of instrument data, the chat data structures are decoded
         *      and then this call is made to pass the resulting chat messages and ACKRequests up to an object immersed in the
         *      App specific code that can operate on the decoded data and possibly return an ACKResponse.
         *      Note : ACKResponses are set up as a list to obey the principle that a method should not select for the user
         *      and instead should present all possible choices until the client is ready to process and then filter out
         *      what it isn't interested in first.  It also solves the problem of what to do with requests that the app
         *      thinks it should respond to but for which users do not agree.
         *          
		 **/
        public static void PassChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses)
        {
            // The lists are passed by reference. Whatever the application adds to ack_responses is
            // what the Core caller sees once this returns.
            Application.ALPACAS_ProcessChatData(messages, ack_requests, ack_responses);
        }

		/*!	\brief	Called from Core and routed to the Application's ProcessDeploymentLayout function defined in GURUApplication.Interface.cs
		 * 
		 *		Back in Core's ALPACAS, after receiving and confirming that an HDF5 file checks out, the contents
		 *      are packed into an in-memory string (hence the name of the parameter) and this function calls up to the application
		 *      that is immersed in the app-specific code that can operate on the decoded data.
		 *          
		 **/
        public static void ProcessDeploymentLayout(long ID, string Name, string FileContents)
        {
            // A direct call on the caller's thread, so the Core side waits until the application's
            // handler returns.
            Application.ALPACAS_ProcessDeploymentLayout(ID, Name, FileContents);
        }

		/*!	\brief	Called from Core and routed to the Application's ProcessAnnotation function defined in GURUApplication.Interface.cs
		 * 
		 *		Back in Core's ALPACAS, the raw annotation bytes received for the given ID are passed up to the application
		 *      that is immersed in the app-specific code that can operate on them.
		 *          
		 **/
        public static void ProcessAnnotation(long ID, byte[] Annotation)
        {
            // The array is handed over as is, so changes the application makes to its contents are
            // visible to the Core caller.
            Application.ALPACAS_ProcessAnnotation(ID, Annotation);
        }

		/*!	\brief	Called from Core and routed to the Application's ALPACAS_AuthenticationStatusChanged function defined in GURUApplication.Interface.cs
		 * 
		 *		Back in Core's ALPACAS, when we have received new information about the authentication status of the ellipse/server
		 *      interaction.
		 *          
		 **/
        public static void AuthenticationStatusChanged()
        {
            Application.ALPACAS_AuthenticationStatusChanged();
        }

		/*!	\brief	Called from Core and routed to the Application's ALPACAS_UpdateStatusLabel function defined in GURUApplication.Interface.cs
		 * 
		 *		Back in Core's ALPACAS, when we have have a status update we would like to send all the way to the 
		 *      Ellipse API status bar.
		 *          
		 **/
		public static void UpdateStatusLabel(string Text)
			    {
			        Application.ALPACAS_UpdateStatusLabel(Text);
			    }

		/*!	\brief	Called from Core and routed to the Application's handler.
		 * 
		 *		When configuring the MasterInterface a call is made to determine this value and update the Desktop window GURU/Radiometer LED
         *      which althrough in the past was separate, is now considered a single device or "master interface".
		 *          
		 **/
        public static void RPG_UpdateStatus(bool Status)
        {
            Application.RPG_UpdateStatus(Status);
        }

		/*!	\brief	Called from Core and routed to the Application's handler.
		 * 
		 *		RPG reports when a burst has been sent to the pressure modulator.
		 *      
		 **/
        public static void RPG_BurstSent(byte Frequency, float[] Burst)
        {
            Application.RPG_BurstSent(Frequency, Burst);
        }

		/*!	\brief	Called from Core and routed to the Application's handler.
		 **/
        public static void RPG_SolarObservation(DateTime Time, byte Frequency, float Azimuth, float Value)
        {
            Application.RPG_SolarObservation(Time, Frequency, Azimuth, Value);
        }

    }

    }
