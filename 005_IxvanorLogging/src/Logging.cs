/*
 * Callers hand messages to the Debug and Trace facades, which wrap them in OutputInfo objects and
 * pass them to the single BufferedLogger. The logger puts each one on a lock-free queue, and at
 * most one thread-pool drain runs at a time. The drain formats each message with its timestamp and
 * writes it to System.Diagnostics.Trace, so formatting and output happen off the caller's thread.
 * Defining TRACE here keeps the System.Diagnostics.Trace.Write call in the drain compiled in.
 */
#define TRACE

using System;
using System.Diagnostics;
using System.Threading;
using Ixvanor.Collection.LockFree;
using Ixvanor.Utilities.Timer.HighResolution;

namespace Ixvanor.Logging
{
    internal class BufferedLogger
    {
        /// <summary>
        /// Created lazily by Instance; never reset once set.
        /// </summary>
        private static BufferedLogger s_Instance;

        private readonly LockFreeQueue<IOutputInfo> m_Queue = new LockFreeQueue<IOutputInfo>();
        /// <summary>
        /// Holds 1 while a drain is queued or running and 0 otherwise; it gates how many drains can
        /// exist at once.
        /// </summary>
        private int m_Working;

        private BufferedLogger()
        {
        }

        public static BufferedLogger Instance
        {
            get
            {
                // Racing threads may each build an instance, but CompareExchange stores only the
                // first one, and every caller returns that stored object.
                if (s_Instance == null)
                {
                    var instance = new BufferedLogger();
                    Interlocked.CompareExchange(ref s_Instance, instance, null);
                }
                return s_Instance;
            }
        }

        public static void WriteLine(IOutputInfo outputInfo)
        {
            Instance.AsyncWrite(outputInfo);
        }

        private void AsyncWrite(IOutputInfo outputInfo)
        {
            m_Queue.Enqueue(outputInfo);
            // Exchange returns the old value, so only the caller that flips 0 to 1 schedules a
            // drain. The enqueue comes first so that whichever drain owns the flag can see the
            // message.
            if (Interlocked.Exchange(ref m_Working, 1) == 0)
                ThreadPool.QueueUserWorkItem(WriteAllMessages);
        }

        private void WriteAllMessages(object state)
        {
            HighResTimer.Sleep(1000); // Wait for 1s before processing output messages
            // result decides whether another full drain pass runs after the flag is handed back.
            const int tryAgain = 1;
            const int quit = 0;
            var result = tryAgain;
            while (result == tryAgain)
            {
                result = quit;
                IOutputInfo outputInfo;
                // Dequeue returning false ends this pass; later arrivals are picked up by the Peek
                // check below.
                while (m_Queue.Dequeue(out outputInfo))
                {
                    // A message that fails to format is dropped so the drain keeps running.
                    try { System.Diagnostics.Trace.Write(GetDecorated(outputInfo)); }
                    catch (Exception) { }
                }
                // Clearing the flag before Peek closes a gap. A message enqueued before the clear
                // is seen by Peek, and one enqueued after it finds the flag at 0, so its producer
                // schedules a new drain.
                HighResTimer.Sleep(1000);
                Interlocked.Exchange(ref m_Working, 0);
                if (!m_Queue.Peek(out outputInfo))
                    return;
                // If another producer already took the flag and queued a drain, this drain exits
                // and leaves the pending messages to it. Otherwise it retakes the flag and loops.
                if (Interlocked.Exchange(ref m_Working, 1) == 0)
                    result = tryAgain; // All messages were processed but there are others pending
            }
        }

        private static string GetDecorated(IOutputInfo info)
        {
            // TimeStamp is divided by 1000 and shown with a literal apostrophe as digit separator.
            // For example, 1234567 becomes 1234.567 and prints as "[1'234.567ms]", while 5500
            // prints as "[0'005.500ms]".
            return string.Format("[{0:0\\'000.000}ms] {1}{2}", info.TimeStamp/1000.0, info.Message, Environment.NewLine);
        }
    }

    /// <summary>
    /// Conditional("DEBUG") is checked where the call is compiled, so callers built without DEBUG
    /// drop the call and never construct the OutputInfo.
    /// </summary>
    public static class Debug
    {
        [Conditional("DEBUG")]
        public static void WriteLine(object value)
        {
            BufferedLogger.WriteLine(new OutputInfoObject(value));
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string value)
        {
            BufferedLogger.WriteLine(new OutputInfoString(value));
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string value, object o1)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject1(value, o1));
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string value, object o1, object o2)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject2(value, o1, o2));
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string value, object o1, object o2, object o3)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject3(value, o1, o2, o3));
        }

        [Conditional("DEBUG")]
        public static void WriteLine(string value, params object[] objs)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObjects(value, objs));
        }
    }

    /// <summary>
    /// The constructor stamps HighResTimer.TickCount on the caller's thread, so the logged time is
    /// when logging was requested, not when the drain wrote it.
    /// </summary>
    public abstract class OutputInfo : IOutputInfo
    {
        protected OutputInfo()
        {
            TimeStamp = HighResTimer.TickCount;
        }

        public long TimeStamp { get; protected set; }

        public abstract string Message { get; }
    }

    public class OutputInfoString : OutputInfo
    {
        private readonly string m_Message;

        public OutputInfoString(string message)
        {
            m_Message = message;
        }

        public override string Message
        {
            // A null message is logged as an empty line rather than failing in the drain.
            get { return m_Message ?? ""; }
        }
    }

    public class OutputInfoObject : OutputInfo
    {
        private readonly object m_Object;

        public OutputInfoObject(object value)
        {
            m_Object = value;
        }

        public override string Message
        {
            get
            {
                return m_Object != null ? m_Object.ToString() : "";
            }
        }
    }

    public class OutputInfoStringObject1 : OutputInfo
    {
        private readonly string m_Message;
        private readonly object m_O1;

        public OutputInfoStringObject1(string message, object o1)
        {
            m_Message = message;
            m_O1 = o1;
        }

        public override string Message
        {
            // Formatting is deferred to the drain, so the arguments show their state at write
            // time. A bad format string throws there and is caught, which drops just this message.
            get { return string.Format(m_Message ?? "", m_O1); }
        }
    }

    public class OutputInfoStringObject2 : OutputInfo
    {
        private readonly string m_Message;
        private readonly object m_O1;
        private readonly object m_O2;

        public OutputInfoStringObject2(string message, object o1, object o2)
        {
            m_Message = message;
            m_O1 = o1;
            m_O2 = o2;
        }

        public override string Message
        {
            get { return string.Format(m_Message ?? "", m_O1, m_O2); }
        }
    }

    public class OutputInfoStringObject3 : OutputInfo
    {
        private readonly string m_Message;
        private readonly object m_O1;
        private readonly object m_O2;
        private readonly object m_O3;

        public OutputInfoStringObject3(string message, object o1, object o2, object o3)
        {
            m_Message = message;
            m_O1 = o1;
            m_O2 = o2;
            m_O3 = o3;
        }

        public override string Message
        {
            get { return string.Format(m_Message ?? "", m_O1, m_O2, m_O3); }
        }
    }

    public class OutputInfoStringObjects : OutputInfo
    {
        private readonly string m_Message;
        private readonly object[] m_Objs;

        public OutputInfoStringObjects(string message, params object[] objs)
        {
            m_Message = message;
            m_Objs = objs;
        }

        public override string Message
        {
            // The whole array is passed as the format arguments, so placeholders index into objs.
            get { return string.Format(m_Message ?? "", m_Objs); }
        }
    }

    /// <summary>
    /// Same as Debug, but keyed to TRACE, which most builds define.
    /// </summary>
    public static class Trace
    {
        [Conditional("TRACE")]
        public static void WriteLine(object value)
        {
            BufferedLogger.WriteLine(new OutputInfoObject(value));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value)
        {
            BufferedLogger.WriteLine(new OutputInfoString(value));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject1(value, o1));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1, object o2)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject2(value, o1, o2));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1, object o2, object o3)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObject3(value, o1, o2, o3));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, params object[] objs)
        {
            BufferedLogger.WriteLine(new OutputInfoStringObjects(value, objs));
        }
    }

    /// <summary>
    /// The only data the drain reads from each queued entry: the timestamp and the message text,
    /// built when the message is written.
    /// </summary>
    public interface IOutputInfo
    {
        long TimeStamp { get; }
        string Message { get; }
    }
}
