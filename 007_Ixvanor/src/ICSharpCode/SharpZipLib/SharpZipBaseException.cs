using System;
using System.Runtime.Serialization;

namespace ICSharpCode.SharpZipLib
{
    /// <summary>
    /// SharpZipBaseException is the base exception class for SharpZipLib.
    /// All library exceptions are derived from this.
    /// </summary>
    /// <remarks>NOTE: Not all exceptions thrown will be derived from this class.
    /// A variety of other exceptions are possible for example <see cref="ArgumentNullException"></see></remarks>
    [Serializable]
    public class SharpZipBaseException : ApplicationException
    {
        #region Constructors
        /// <summary>
        /// Deserialization constructor 
        /// </summary>
        /// <param name="info"><see cref="SerializationInfo"/> for this constructor</param>
        /// <param name="context"><see cref="StreamingContext"/> for this constructor</param>
        protected SharpZipBaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SharpZipBaseException class.
        /// </summary>
        public SharpZipBaseException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SharpZipBaseException class with a specified error message.
        /// </summary>
        /// <param name="message">A message describing the exception.</param>
        public SharpZipBaseException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initialise a new instance of SharpZipBaseException.
        /// </summary>
        /// <param name="message">A message describing the exception.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.
        /// If <paramref name="innerException"/> is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public SharpZipBaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion
    }
}
