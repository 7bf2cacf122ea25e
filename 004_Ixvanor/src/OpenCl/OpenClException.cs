using System;

namespace Ixvanor.OpenCl
{
    /// <summary>
    /// OpenCL status codes; Success (CL_SUCCESS) is 0 and every error is negative.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        CL_SUCCESS = Success
    }

    /// <summary>
    /// An OpenCL call that failed, with the status it returned.
    /// </summary>
    public class OpenClException : Exception
    {
        public readonly ErrorCode ErrorCode;

        public OpenClException(string message)
            : base(message)
        {
        }

        public OpenClException(ErrorCode errorCode)
            : this(string.Format("OpenCL error {0}", errorCode), errorCode)
        {
        }

        public OpenClException(string message, ErrorCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
