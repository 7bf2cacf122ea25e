namespace Ixvanor.DxvaHd
{
    public static class Defines
    {
        /// <summary>
        /// The codes the native DXVA-HD services report (DxvaHdGetLastError), in their order.
        /// </summary>
        public enum Error
        {
            Success,
            CreateDevice,
            QueryVideoProcessor,
            CreateVPDevice,
            CreateVideoSurface,
            SetStreamFormat,
            SetFrameFormat,
            GetVpInputFormats,
            GetVpOutputFormats,
            NoVpInputFormat,
            NoVpOutputFormat,
            ProcessBltHdCall
        }
    }
}
