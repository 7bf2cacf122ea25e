/*
 * Builds and hands out the Direct3D 9 pixel shaders for video scaling and the final output pass.
 * Initialize loads every shader up front into two tables: a 7×14×14 final-pass table indexed by
 * output function and by the luma and chroma scaler ids, and an eight-slot table of scaler
 * payloads. The Get methods only map scaler settings to indexes and return the stored instance, so
 * Initialize must run first or they yield null. Dispose releases both tables, whether it is called
 * directly or from the finalizer.
 */
using System;

using GC = System.GC;

namespace Ixvanor.D3D9VideoRenderer
{
    using PixelShader = Shader.PixelShader;

    public partial class ShaderFactory : IDisposable
    {
        private bool isInitialized = false;
        /// <summary>
        /// Indexed as [FuncType, luma scaler id, chroma scaler id], where each id comes from
        /// GetScalerId and ranges from 0 to 13.
        /// </summary>
        private readonly PixelShader[,,] finalPassShaders;
        /// <summary>
        /// Name stems for the eight payload shader files, read by Initialize in slot order.
        /// </summary>
        private readonly String[] preScalers;
        /// <summary>
        /// Slot 0 is Softcubic, slot 1 is Bicubic or four taps, slots 2 to 5 are six, eight, twelve
        /// and sixteen taps, and slots 6 and 7 are downscaling without and with anti-ringing.
        /// </summary>
        private readonly PixelShader[] scalerPayloads;

        public ShaderFactory()
        {
            // The dimensions match the loops in Initialize: 7 output functions by 14 luma ids by
            // 14 chroma ids.
            finalPassShaders = new PixelShader[7, 14, 14];
            preScalers = new String[8];
            scalerPayloads = new PixelShader[8];
        }

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ShaderFactory()
        {
            Dispose(false);
        }

        /// <summary>
        /// The disposing flag is not consulted, so both the explicit path and the finalizer release
        /// every shader in both tables; SuppressFinalize in Dispose() keeps this from running
        /// twice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Enumerating a multidimensional array visits all 1372 entries.
            foreach (var shader in finalPassShaders)
                Ixvanor.Utilities.SafeDispose.Dispose(shader);
            Ixvanor.Utilities.SafeDispose.Dispose(scalerPayloads);
        }

        public void Initialize(SharpDX.Direct3D9.Device device)
        {
            // Loads each of the 1372 combinations; for example, func 4, luma id 2 and chroma id 0
            // read 4.2.0.ldr.wd.hlsl.
            for (var func = 0; func < 7; func++)
                for (var scaler = 0; scaler < 14; scaler++)
                    for (var downscaler = 0; downscaler < 14; downscaler++)
                        finalPassShaders[func, scaler, downscaler] = new PixelShader(device,
                            string.Format(@"{0}.{1}.{2}.ldr.wd.hlsl", func, scaler, downscaler), false);
            // Payload file names come from preScalers in slot order, so slot k must hold the stem
            // for the meaning listed on scalerPayloads; these shaders are loaded with the flag set
            // to true, unlike the final-pass shaders.
            for (var kernel = 0; kernel < 8; kernel++)
                scalerPayloads[kernel] = new PixelShader(device, string.Format(@"{0}.hdr.wd.hlsl", preScalers[kernel]),
                    true);
        }

        /// <summary>
        /// Returns true for every scaler except NearestNeighbour and Bilinear, the same two for
        /// which GetScalingShader returns null; an unlisted ScalerType throws.
        /// </summary>
        public static bool NeedPrescaling(IScaler scaler)
        {
            switch (scaler.ScalerType)
            {
                case ImageScaler.NearestNeighbour:
                    return false;
                case ImageScaler.Bilinear:
                    return false;
                case ImageScaler.Softcubic:
                    return true;
                case ImageScaler.Bicubic:
                    return true;
                case ImageScaler.Lanczos:
                    return true;
                case ImageScaler.Spline:
                    return true;
                case ImageScaler.Jinc:
                    return true;
                case ImageScaler.Custom:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// When upscaling, the payload is picked by type and tap count with anti-ringing ignored,
        /// so Bicubic and every four-tap kernel share slot 1. When downscaling, taps are ignored
        /// and slot 7 is used only with anti-ringing on, otherwise slot 6. Example: a 12-tap Jinc
        /// gives slot 4 upscaling and slot 7 downscaling with anti-ringing.
        /// </summary>
        public PixelShader GetScalingShader(IScaler scaler, bool downscaling)
        {
            switch (scaler.ScalerType)
            {
                case ImageScaler.NearestNeighbour:
                case ImageScaler.Bilinear:
                    return null;
            }

            if (!downscaling)
            {
                switch (scaler.ScalerType)
                {
                    case ImageScaler.Softcubic:
                        return scalerPayloads[0];
                    case ImageScaler.Bicubic:
                        return scalerPayloads[1];
                    case ImageScaler.Lanczos:
                        return GetLanczosPayload((Scaler.Lanczos)scaler);
                    case ImageScaler.Spline:
                        return GetSplinePayload((Scaler.Spline)scaler);
                    case ImageScaler.Jinc:
                        return GetJincPayload((Scaler.Jinc)scaler);
                    case ImageScaler.Custom:
                        return GetCustomPayload((Scaler.Custom)scaler);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            switch (scaler.ScalerType)
            {
                case ImageScaler.Softcubic:
                    // Softcubic downscaling has no anti-ringing check here, so it always takes the
                    // plain downscaling slot.
                    return scalerPayloads[6];
                case ImageScaler.Bicubic:
                    return scalerPayloads[((Scaler.Bicubic)scaler).AntiRingingEnabled ? 7 : 6];
                case ImageScaler.Lanczos:
                    return scalerPayloads[((Scaler.Lanczos)scaler).AntiRingingEnabled ? 7 : 6];
                case ImageScaler.Spline:
                    return scalerPayloads[((Scaler.Spline)scaler).AntiRingingEnabled ? 7 : 6];
                case ImageScaler.Jinc:
                    return scalerPayloads[((Scaler.Jinc)scaler).AntiRingingEnabled ? 7 : 6];
                case ImageScaler.Custom:
                    return scalerPayloads[((Scaler.Custom)scaler).AntiRingingEnabled ? 7 : 6];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Picks one shader from the table that Initialize filled: the first index comes from the
        /// output format and dithering, and the other two come from GetScalerId for luma and for
        /// chroma.
        /// </summary>
        public PixelShader GetFinalPassShader(IScaler lumaScaler, bool downscalingLuma, IScaler chromaScaler,
            bool downscalingChroma, IDitherer ditherer, bool wantYuv, bool limitChroma)
        {
            // The ditherer is read before wantYuv is checked, so it must be non-null even for YUV
            // output.
            var dt = ditherer.DitherType;

            FuncType func;
            // YUV output takes index 0 regardless of the dither type and limitChroma.
            if (wantYuv) func = FuncType.Yuv;
            else
            {
                switch (dt)
                {
                    case DitherType.None:
                        func = limitChroma ? FuncType.UnpackSplitUV : FuncType.Unpack;
                        break;
                    case DitherType.Ordered:
                        func = limitChroma ? FuncType.EightSplitUV : FuncType.Eight;
                        break;
                    case DitherType.Random:
                        func = limitChroma ? FuncType.SixteenSplitUV : FuncType.Sixteen;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Example: RGB output with ordered dithering and limitChroma gives EightSplitUV (4), a
            // four-tap Lanczos luma upscaling without anti-ringing gives 2, and Bilinear chroma
            // gives 0, so the result is finalPassShaders[4, 2, 0].
            return finalPassShaders[(int)func, GetScalerId(lumaScaler, downscalingLuma),
                GetScalerId(chromaScaler, downscalingChroma)];
        }

        /// <summary>
        /// Maps a scaler to the 0 to 13 index used by the final-pass table: 0 for NearestNeighbour
        /// and Bilinear, 1 for Softcubic upscaling, even ids 2 to 10 for kernels by tap count (the
        /// next odd id when anti-ringing is on), and 12 or 13 for any downscaling scaler.
        /// </summary>
        private static int GetScalerId(IScaler scaler, bool downscaling)
        {
            switch (scaler.ScalerType)
            {
                case ImageScaler.NearestNeighbour:
                case ImageScaler.Bilinear:
                    return 0;
            }

            if (!downscaling)
            {
                switch (scaler.ScalerType)
                {
                    case ImageScaler.Softcubic:
                        return 1;
                    case ImageScaler.Bicubic:
                        // Bicubic shares ids 2 and 3 with the four-tap kernels.
                        return ((Scaler.Bicubic)scaler).AntiRingingEnabled ? 3 : 2;
                    case ImageScaler.Lanczos:
                        return GetLanczosId((Scaler.Lanczos)scaler);
                    case ImageScaler.Spline:
                        return GetSplineId((Scaler.Spline)scaler);
                    case ImageScaler.Jinc:
                        return GetJincId((Scaler.Jinc)scaler);
                    case ImageScaler.Custom:
                        return GetCustomId((Scaler.Custom)scaler);
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            switch (scaler.ScalerType)
            {
                case ImageScaler.Softcubic:
                    // Softcubic downscaling always gets 12.
                    return 12;
                case ImageScaler.Bicubic:
                    return ((Scaler.Bicubic)scaler).AntiRingingEnabled ? 13 : 12;
                case ImageScaler.Lanczos:
                    return ((Scaler.Lanczos)scaler).AntiRingingEnabled ? 13 : 12;
                case ImageScaler.Spline:
                    return ((Scaler.Spline)scaler).AntiRingingEnabled ? 13 : 12;
                case ImageScaler.Jinc:
                    return ((Scaler.Jinc)scaler).AntiRingingEnabled ? 13 : 12;
                case ImageScaler.Custom:
                    return ((Scaler.Custom)scaler).AntiRingingEnabled ? 13 : 12;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Tap counts from four to sixteen map to the id pairs 2/3 through 10/11; for example,
        /// eight taps with anti-ringing give 7.
        /// </summary>
        private static int GetLanczosId(Scaler.Lanczos scaler)
        {
            var antiring = scaler.AntiRingingEnabled;
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return antiring ? 3 : 2;
                case ScalerTaps.Six:
                    return antiring ? 5 : 4;
                case ScalerTaps.Eight:
                    return antiring ? 7 : 6;
                case ScalerTaps.Twelve:
                    return antiring ? 9 : 8;
                case ScalerTaps.Sixteen:
                    return antiring ? 11 : 10;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Accepts only four, six and eight taps; twelve or sixteen throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static int GetSplineId(Scaler.Spline scaler)
        {
            var antiring = scaler.AntiRingingEnabled;
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return antiring ? 3 : 2;
                case ScalerTaps.Six:
                    return antiring ? 5 : 4;
                case ScalerTaps.Eight:
                    return antiring ? 7 : 6;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same mapping as GetLanczosId: twelve taps give 8, or 9 with anti-ringing.
        /// </summary>
        private static int GetJincId(Scaler.Jinc scaler)
        {
            var antiring = scaler.AntiRingingEnabled;
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return antiring ? 3 : 2;
                case ScalerTaps.Six:
                    return antiring ? 5 : 4;
                case ScalerTaps.Eight:
                    return antiring ? 7 : 6;
                case ScalerTaps.Twelve:
                    return antiring ? 9 : 8;
                case ScalerTaps.Sixteen:
                    return antiring ? 11 : 10;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same id pairs as Lanczos and Jinc for all five tap counts.
        /// </summary>
        private static int GetCustomId(Scaler.Custom scaler)
        {
            var antiring = scaler.AntiRingingEnabled;
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return antiring ? 3 : 2;
                case ScalerTaps.Six:
                    return antiring ? 5 : 4;
                case ScalerTaps.Eight:
                    return antiring ? 7 : 6;
                case ScalerTaps.Twelve:
                    return antiring ? 9 : 8;
                case ScalerTaps.Sixteen:
                    return antiring ? 11 : 10;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Picks the upscaling payload slot by tap count, from slot 1 for four taps up to slot 5
        /// for sixteen; anti-ringing does not change the slot.
        /// </summary>
        private PixelShader GetLanczosPayload(Scaler.Lanczos scaler)
        {
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerPayloads[1];
                case ScalerTaps.Six:
                    return scalerPayloads[2];
                case ScalerTaps.Eight:
                    return scalerPayloads[3];
                case ScalerTaps.Twelve:
                    return scalerPayloads[4];
                case ScalerTaps.Sixteen:
                    return scalerPayloads[5];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Works like GetLanczosPayload but only for slots 1 to 3; other tap counts throw.
        /// </summary>
        private PixelShader GetSplinePayload(Scaler.Spline scaler)
        {
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerPayloads[1];
                case ScalerTaps.Six:
                    return scalerPayloads[2];
                case ScalerTaps.Eight:
                    return scalerPayloads[3];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same slots as GetLanczosPayload for all five tap counts.
        /// </summary>
        private PixelShader GetJincPayload(Scaler.Jinc scaler)
        {
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerPayloads[1];
                case ScalerTaps.Six:
                    return scalerPayloads[2];
                case ScalerTaps.Eight:
                    return scalerPayloads[3];
                case ScalerTaps.Twelve:
                    return scalerPayloads[4];
                case ScalerTaps.Sixteen:
                    return scalerPayloads[5];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same slots as GetLanczosPayload, so Custom payloads share shader instances with
        /// the other kernels of equal tap count.
        /// </summary>
        private PixelShader GetCustomPayload(Scaler.Custom scaler)
        {
            switch (scaler.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerPayloads[1];
                case ScalerTaps.Six:
                    return scalerPayloads[2];
                case ScalerTaps.Eight:
                    return scalerPayloads[3];
                case ScalerTaps.Twelve:
                    return scalerPayloads[4];
                case ScalerTaps.Sixteen:
                    return scalerPayloads[5];
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    /// <summary>
    /// First index of the final-pass table: YUV output, or RGB output with no, ordered or random
    /// dithering, each also in a SplitUV variant for limited chroma.
    /// </summary>
    public enum FuncType
    {
        /// <summary>
        /// Values 0 to 6 serve directly as the first index of finalPassShaders and as the first
        /// number in the shader file name, so reordering the members changes which file each value
        /// maps to.
        /// </summary>
        Yuv,
        Unpack,
        UnpackSplitUV,
        Eight,
        EightSplitUV,
        Sixteen,
        SixteenSplitUV
    }
}
