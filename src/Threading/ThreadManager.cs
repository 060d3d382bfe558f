using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using GURU.Core;

namespace GURU.Core.Threading
{
    /*! \brief	A container class to allow reference-holding of a base-type.
     * 
     */
    public class Wrapper<T>
    {
        /// <summary>
        /// A class holding the flag lets the ThreadManager and the launched thread share one
        /// object. Setting Value through either reference is seen through the other.
        /// </summary>
        public T Value { get; set; }
    }

    /*! \brief	Not presently used, this class was designed to allow the ThreadManager to keep 
     *          more information about managed threads.
     * 
     */
    public class ThreadMetadata
    {

    }

    /*! \brief	ThreadManager keeps track of launched threads and their exit triggers so that
     *          multi-threaded processes can be listed, asked to stop, and cleaned-up appropriately.
     * 
     *  The ThreadManager keeps track of which threads are launched and in what order, stores the text
     *  of the parameter Description for each, allows enumeration of the live threads with their descriptions,
     *  and provides a mechanism for warning spawned threads that they must terminate by setting an exit
     *  trigger parameter.
     * 
     *  \ingroup PENGUINHC_GURU_PARALLELISM
     */
    public static class ThreadManager
        {
        private static Object ThreadMutex = new Object();
        /// <summary>
        /// These four lists are parallel: index i in each describes the same thread. Every add and
        /// remove must touch all four at the same position while holding ThreadMutex.
        /// </summary>
        private static List<System.Threading.Thread> Threads = new List<System.Threading.Thread>();
        private static List<string> ThreadDescriptions = new List<string>();
        private static List<long> ThreadIdentifiers = new List<long>();
        private static List<Wrapper<bool>> ThreadTerminators = new List<Wrapper<bool>>(); // we can't use refs in structs, class handle instead
        private static Dictionary<int, ThreadMetadata> ThreadDictionary = new Dictionary<int, ThreadMetadata>();

        private static System.Threading.Timer Heartbeat;
        /// <summary>
        /// Identifiers only increase and are never reused, so an ID taken from GetThreadList can
        /// never match a later thread.
        /// </summary>
        private static long CurrentSignature = 0;
        /// <summary>
        /// Gates dbg output only. It is true until Initialize turns it off, so launches made before
        /// Initialize are still reported.
        /// </summary>
        public static bool Output = true;

        /*! \brief	Causes the ThreadManager to start watching launched threads
         * 
         * \page PENGUINHC_GURU_PARALLELISM Level3 HC-PC-1400: Threading and Parallism
         *          
         *          The ThreadManager system component is used to control both simple and complex multi-threaded tasks.
         *          It is presently implemented with a server-style timer that periodically calls the ManageThreads function,
         *          which removes finished threads from the managed lists under the mutex. Debug output is switched off here.
         */
        public static void Initialize()
        {
            // Due time 0 and a 10 ms period: the first sweep runs at once, then every 10 ms on a
            // thread-pool thread. The static field keeps the timer referenced.
            Heartbeat = new System.Threading.Timer(ManageThreads, null, 0, 10);
            Output = false;
        }

        /*! \brief	Base level function to launch a thread and store mutexed accounting info
         * 
         *  The thread is started as a background thread with the given priority, STA where the platform
         *  supports it, then recorded together
         *  with a new identifier, its description and its exit trigger.
         *
         *  All user threads should check the exit trigger they were launched with because the ThreadManager
         *  does not guarantee that the thread will stop when the trigger is set or at any other time.
         * 
         *  \ingroup PENGUINHC_GURU_PARALLELISM
         */
        public static Thread LaunchThread(ThreadStart EntryPoint, ref Wrapper<bool> ExitTrigger, string Description, ThreadPriority Priority = ThreadPriority.Normal)
        {
            Thread ThreadOut = new Thread(EntryPoint);
            ThreadOut.Priority = Priority;
            // Background threads do not keep the process alive, so a thread that ignores its exit
            // trigger does not hold up shutdown.
            ThreadOut.IsBackground = true;

            // STA where the platform has it; elsewhere the thread starts in its default apartment.
            ThreadOut.TrySetApartmentState(System.Threading.ApartmentState.STA);
            ThreadOut.Start();
            lock (ThreadMutex)
                {
                dbg("Thread Launched: " + Description);
                Threads.Add(ThreadOut);
                // Post-increment, so the first launched thread gets 0, the next 1, and so on.
                ThreadIdentifiers.Add(CurrentSignature++);
                ThreadDescriptions.Add(Description);
                // The caller's Wrapper object itself is stored, so the caller and the manager set
                // and read the same flag.
                ThreadTerminators.Add(ExitTrigger);
                }
            return ThreadOut;
        }

        /*! \brief	Base level function to launch a parameterized thread (one that accepts an incoming variable) and store mutexed accounting info
         * 
         *  This function parallels the behavior and practices of the LaunchThread function, see that function for more details.
         */
        public static Thread LaunchThread(ParameterizedThreadStart EntryPoint, object Param, ref Wrapper<bool> ExitTrigger, string Description, ThreadPriority Priority)
        {
            Thread ThreadOut = new Thread(EntryPoint);
            ThreadOut.Priority = Priority;
            ThreadOut.IsBackground = true;
            ThreadOut.TrySetApartmentState(System.Threading.ApartmentState.STA);

            ThreadOut.Start(Param);

            lock (ThreadMutex)
            {
                dbg("Parameterized Thread Launched: " + Description);
                Threads.Add(ThreadOut);
                ThreadIdentifiers.Add(CurrentSignature++);
                ThreadDescriptions.Add(Description);
                ThreadTerminators.Add(ExitTrigger);
            }
            return ThreadOut;
        }

        /*! \brief	Sets the terminate flag for all live threads managed by this class
         * 
         *  This function relies entirely upon spawned code to check for the terminate flag
         *  and stop. It will not terminate a blocking thread so it is vitally important that
         *  implementors avoid waiting indefinitely without checking their exit trigger.
         * 
         *  \ingroup PENGUINHC_GURU_PARALLELISM
         */
        public static void TerminateAll()
        {
            lock (ThreadMutex)
            {
                // Threads that have already ended keep their flag unchanged. The next
                // ManageThreads sweep removes them.
                for (int i = 0; i < Threads.Count(); i++)
                {
                    if (Threads[i].IsAlive)
                    {
                        ThreadTerminators[i].Value = true;
                    }
                }
            }
        }

        /*! \brief	Removes managed threads that are missing or no longer alive
         * 
         *  This function must manage both the list of threads as well as the lists of thread attributes (identifiers, descriptions, exit triggers).
         * 
         * \page PENGUINHC_GURU_PARALLELISM
         *          PENGUIN/GURU One-Off Multi-Threaded Usage
         *  Create a Wrapper<bool> initialized to false and pass it by ref to LaunchThread along with a description
         *  that will appear in the thread list. Inside the thread, check the trigger (or TerminationRequested) and
         *  return when it is set. Once the thread has ended this function drops it from the managed lists.
         *  
         * \ingroup PENGUINHC_GURU_PARALLELISM
         */
        private static void ManageThreads(object stateInfo)
        {
            // Runs on timer threads. The lock also keeps a sweep from overlapping the next one if
            // it runs past the 10 ms period.
            lock (ThreadMutex)
            {
                for (int i = 0; i < Threads.Count; i++)
                {
                    if ((Threads[i] == null) || (!Threads[i].IsAlive))
                    {
                        // Removal must hit all four lists at the same index to keep them aligned.
                        Threads.RemoveAt(i);
                        ThreadIdentifiers.RemoveAt(i);
                        ThreadDescriptions.RemoveAt(i);
                        ThreadTerminators.RemoveAt(i);
                        // Step back so the element shifted into slot i is checked too. Without
                        // this, the second of two adjacent dead threads would be skipped.
                        i--;
                    }
                }

            }
        }

        /*! \brief	Provides a list of managed threads with the identifiers and descriptions entered on launch
         * 
         */
        public static List<string> GetThreadList()
        {
            List<string> Out = new List<string>();
            lock (ThreadMutex)
            {
                for (int i = 0; i < Threads.Count(); i++)
                {
                    // PadLeft(2, '0') pads to two digits only: identifier 5 lists as "05: ...",
                    // while 123 stays "123: ...".
                    Out.Add(ThreadIdentifiers[i].ToString().PadLeft(2, '0') + ": " + ThreadDescriptions[i]);
                }
            }
            return Out;
        }

        /*! \brief	Provides a count of managed threads
         * 
         */
        public static int GetAliveThreadCount()
        {
            return Threads.Count();
        }

        /*! \brief	Provides the standard debug output pattern
         * 
         */
        private static void dbg(string text)
        {
            // Goes through Interface.Print, which drops the text when no application is
            // registered.
            if (Output) { Interface.Print("threading", text); }
        }

        /*! \brief	Requests termination of a thread through its ID
         * 
         *  Sets the exit trigger of the thread with the given identifier and reports the request in the debug output.
         */
        public static void RequestTerminateThread(int ID)
        {
            lock (ThreadMutex)
            {
                int i = 0;
                for (i = 0; i < Threads.Count(); i++)
                {
                    // ID is widened to long for the comparison. An ID that matches no managed
                    // thread, for example one already swept, changes nothing.
                    if (ThreadIdentifiers[i] == ID)
                    {
                        dbg("Requested Thread Termination: " + ThreadDescriptions[i]);
                        ThreadTerminators[i].Value = true;
                        return;
                    }
                }
            }
        }

        /*! \brief	Sets the terminate flag of a thread through its ID
         * 
         *  This function exists to allow a means to stop a thread by an ID given in the GetThreadList.
         *  This is mainly a development facility to allow threads to be stopped and debugged. 
         */
        public static void TerminateThread(int ID)
        {
            lock (ThreadMutex)
            {
                int i = 0;
                for (i = 0; i < Threads.Count(); i++)
                {
                    // Same effect as RequestTerminateThread, but without the debug message.
                    if (ThreadIdentifiers[i] == ID) { ThreadTerminators[i].Value = true; return; }
                }
            }
        }

        /*! \brief	Checks the status of the terminator Wrapper<bool> for the thread pointed to by the reference
         * 
         *  This function allows Threads to test to see if their terminate attribute is set.
         *  The thread using this function should pass its own reference, as shown below,
         *  provided the thread was launched by the ThreadManager.
         *  
         *  Thread t = System.Threading.Thread.CurrentThread;
         * 
         *  If the thread is not in the managed list the return is false.
         *  
         */
        public static bool TerminationRequested(Thread t)
        {
            int index = -1;
            lock (ThreadMutex)
            {
                // IndexOf compares references, so the caller must pass the Thread object
                // LaunchThread created, which is Thread.CurrentThread inside it. Threads not
                // launched here, or already swept, report false.
                index = Threads.IndexOf(t);
                if (index == -1) { return false; }  // The thread has finished and is naturally dead so do nothing!

                // Read under the lock so the index cannot shift between IndexOf and this lookup.
                return ThreadTerminators[index].Value;
            }
        }

        /*! \brief	Aborts the passed thread if it is still alive!
         *  
         */
        public static void TerminateThread(Thread t)
        {
            lock (ThreadMutex)
            {
                if (t != null)
                {
                    if (t.IsAlive) { t.Abort(); }
                    t = null;
                }

            }
        }


    }
}
