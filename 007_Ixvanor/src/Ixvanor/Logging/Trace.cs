using System.Diagnostics;

namespace Ixvanor.Logging
{
    /// <summary>
    /// Calls compile away unless TRACE is defined, so argument expressions are not evaluated
    /// either.
    /// </summary>
    public static class Trace
    {
        [Conditional("TRACE")]
        public static void WriteLine(object value)
        {
            OutputWriter.Write(new OutputInfoObject(value));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value)
        {
            OutputWriter.Write(new OutputInfoString(value));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1)
        {
            OutputWriter.Write(new OutputInfoStringObject1(value, o1));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1, object o2)
        {
            OutputWriter.Write(new OutputInfoStringObject2(value, o1, o2));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, object o1, object o2, object o3)
        {
            OutputWriter.Write(new OutputInfoStringObject3(value, o1, o2, o3));
        }

        [Conditional("TRACE")]
        public static void WriteLine(string value, params object[] objs)
        {
            OutputWriter.Write(new OutputInfoStringObjects(value, objs));
        }
    }
}
