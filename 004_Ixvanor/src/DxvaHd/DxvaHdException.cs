/*
 * An exception for video processing failures that carries a numeric error code and derives its
 * message from it. The constructors that take a code turn it into text through GetErrorMessage,
 * and ToString reports that text together with the code.
 */
using System;

namespace Ixvanor.DxvaHd
{
    public class DxvaHdException : Exception
    {
        /// <summary>
        /// Public and writable; the parameterless constructor leaves it at 0.
        /// </summary>
        public int ErrorCode;

        public DxvaHdException()
        {
        }

        public DxvaHdException(int errorCode)
            : base(GetErrorMessage(errorCode))
        {
            ErrorCode = errorCode;
        }

        public DxvaHdException(int errorCode, Exception innerException)
            : base(GetErrorMessage(errorCode), innerException)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Casts the code to Defines.Error and returns fixed text for each listed member; any other
        /// value, including one that matches no member, gives "Unknown error".
        /// </summary>
        private static string GetErrorMessage(int errorCode)
        {
            switch ((Defines.Error) errorCode)
            {
                case Defines.Error.Success:
                    return "Success";
                case Defines.Error.CreateDevice:
                    return "Create DxvaHD device failed";
                case Defines.Error.QueryVideoProcessor:
                    return "GetVideoProcessorDeviceCaps failed";
                case Defines.Error.CreateVPDevice:
                    return "CreateVPDevice failed";
                case Defines.Error.CreateVideoSurface:
                    return "CreateVideoSurface failed";
                case Defines.Error.SetStreamFormat:
                    return "SetStreamFormat failed";
                case Defines.Error.SetFrameFormat:
                    return "SetFrameFormat failed";
                case Defines.Error.GetVpInputFormats:
                    return "GetVideoProcessorInputFormats failed";
                case Defines.Error.GetVpOutputFormats:
                    return "GetVideoProcessorOutputFormats failed";
                case Defines.Error.NoVpInputFormat:
                    return "Video processor does not support the requested input format";
                case Defines.Error.NoVpOutputFormat:
                    return "Video process does not support the requested output format";
                case Defines.Error.ProcessBltHdCall:
                    return "VideoProcessBltHD failed";
                default:
                    return "Unknown error";
            }
        }

        /// <summary>
        /// Returns only the message and the code, for example "CreateVPDevice failed (Error n)"
        /// where n is the code, so the stack trace and any inner exception do not appear in this
        /// string.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} (Error {1})", Message, ErrorCode);
        }
    }
}
