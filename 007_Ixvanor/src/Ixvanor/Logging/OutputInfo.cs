/*
 * Log entries that record the high-resolution tick count when created and build their text only
 * when Message is read. Subclasses hold either a single value, a format string with one to three
 * arguments, or a format string with an argument array, and turn them into a string through
 * ToString or string.Format. OutputWriter reads Message later on a pool thread, so mutable
 * arguments show the state they have at that time.
 */
using Ixvanor.Utilities.Timer.HighResolution;

namespace Ixvanor.Logging
{
    public abstract class OutputInfo : IOutputInfo
    {
        protected OutputInfo()
        {
            // Stamped at construction, so the time reflects when WriteLine was called, not when
            // the entry is written out.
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
            // A null message yields an empty string rather than null.
            get { return m_Message ?? ""; }
        }
    }

    public class OutputInfoObject : OutputInfo
    {
        private readonly object m_Message;

        public OutputInfoObject(object value)
        {
            m_Message = value;
        }

        public override string Message
        {
            // A null value gives an empty string; otherwise the value's own ToString is used at
            // read time.
            get { return m_Message != null ? m_Message.ToString() : ""; }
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
            // A null format becomes "" so string.Format does not throw on it; for example, "{0}
            // frames" with 12 gives "12 frames", while a placeholder beyond {0} throws
            // FormatException when Message is read.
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
            // For example, "{0} x {1}" with 1920 and 1080 reads "1920 x 1080".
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
            // The array is passed to string.Format as its argument list, so its elements fill {0},
            // {1} and so on in order.
            get { return string.Format(m_Message ?? "", m_Objs); }
        }
    }
}
