using System;
using System.Runtime.Serialization;

namespace ICSharpCode.SharpZipLib.BZip2
{
    /// <summary>
    /// An exception during bzip operation
    /// </summary>
    [Serializable]
    public class BZip2Exception : SharpZipBaseException
    {
        #region Constructors
        /// <summary>
        /// Deserialization constructor 
        /// </summary>
        /// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
        /// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
        protected BZip2Exception(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Initialise a new instance of BZip2Exception.
        /// </summary>
        public BZip2Exception()
        {
        }

        /// <summary>
        /// Initialise a new instance of BZip2Exception with a specified message.
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        public BZip2Exception(string message) : base(message)
        {
        }

        /// <summary>
        /// Initialise a new instance of BZip2Exception with a specified message and inner exception.
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        /// <param name="exception">The exception that is the cause of the current exception.</param>
        public BZip2Exception(string message, Exception exception) : base(message, exception)
        {
        }
        #endregion
    }
}
