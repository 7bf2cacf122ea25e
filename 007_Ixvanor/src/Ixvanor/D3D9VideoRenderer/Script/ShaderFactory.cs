/*
 * Builds and hands out the shaders a Direct3D 9 video renderer uses to scale and convert frames,
 * plus one Direct3D 11 pass-through vertex and pixel shader pair. The constructor only allocates
 * the shader slot arrays. Initialize must run next: it compiles every slot from its source string
 * on the renderer's devices and links the per-channel arrays into two lookup tables. The getters
 * then turn a scaler's type, tap count, anti-ringing flag, channel set and scaling direction into
 * an index into those tables, or return one of the fixed conversion and pass-through shaders.
 * Dispose releases the shaders, and a flag makes repeat calls return at once.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvanor.Config;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.RenderScript;
using Ixvanor.Utilities;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    /// <summary>
    /// Shaders returned by the getters stay owned by this instance and are released by its Dispose,
    /// so callers hold shared references rather than their own copies.
    /// </summary>
    public class ShaderFactory : IDisposable
    {
        /// <summary>
        /// Source text for each scaler slot, one array per channel set and direction. Initialize
        /// compiles entry i into shader slot i of the matching shader array, so each source array
        /// has the same length as its shader array.
        /// </summary>
        private readonly string[] scalerSourcesX0;
        private readonly string[] scalerSourcesY0;
        private readonly string[] scalerSourcesX1;
        private readonly string[] scalerSourcesY1;
        private readonly string[] scalerSourcesX2;
        private readonly string[] scalerSourcesY2;

        /// <summary>
        /// X arrays hold 8 slots: 0 for Softcubic, 1 to 5 for four to sixteen taps (slot 1 also
        /// serves Bicubic), 6 for plain downscaling and 7 for anti-ringing downscaling. Y arrays
        /// hold 14 slots: the same 0 to 7, plus 9 to 13 as the anti-ringing versions of slots 1 to
        /// 5.
        /// </summary>
        private readonly ScriptPixelShader[] scalerShadersX0;
        private readonly ScriptPixelShader[] scalerShadersY0;
        private readonly ScriptPixelShader[] scalerShadersX1;
        private readonly ScriptPixelShader[] scalerShadersY1;
        private readonly ScriptPixelShader[] scalerShadersX2;
        private readonly ScriptPixelShader[] scalerShadersY2;
        /// <summary>
        /// Lookup tables indexed by (int)TextureChannels, 0 to 2. Each entry is the same array
        /// object as the matching per-channel field, not a copy, which is why Dispose passes only
        /// the six per-channel arrays.
        /// </summary>
        private readonly ScriptPixelShader[][] scalerShadersX;
        private readonly ScriptPixelShader[][] scalerShadersY;

        /// <summary>
        /// These fixed shaders stay null until Initialize runs, so their getters return null before
        /// then.
        /// </summary>
        private ScriptPixelShader yuvToRgbShader;
        private ScriptPixelShader yuvLimitedChromaToRgbShader;
        private ScriptPixelShader rgbToYuvShader;
        private ScriptPixelShader passThroughShader;
        private ScriptPixelShader passThroughOpaqueShader;
        private ScriptPixelShader passThroughOpaqueNormXShader;
        private ScriptPixelShader passThroughOpaqueNormYShader;
        /// <summary>
        /// This pair is built on Device11 rather than on the Direct3D 9 device used for every other
        /// shader here.
        /// </summary>
        private VertexShader11 passThroughVertexShader11;
        private ScriptPixelShader11 passThroughPixelShader11;
        /// <summary>
        /// Set at the end of Dispose(bool), so a second call returns before touching any shader.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Three sets (by TextureChannels) of 8 horizontal and 14 vertical scaling shaders.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ShaderFactory()
        {
            // Sizes match the loop bounds in Initialize: 8 for each X array and 14 for each Y
            // array.
            scalerSourcesX0 = new string[8];
            scalerSourcesY0 = new string[14];
            scalerSourcesX1 = new string[8];
            scalerSourcesY1 = new string[14];
            scalerSourcesX2 = new string[8];
            scalerSourcesY2 = new string[14];
            scalerShadersX0 = new ScriptPixelShader[8];
            scalerShadersY0 = new ScriptPixelShader[14];
            scalerShadersX1 = new ScriptPixelShader[8];
            scalerShadersY1 = new ScriptPixelShader[14];
            scalerShadersX2 = new ScriptPixelShader[8];
            scalerShadersY2 = new ScriptPixelShader[14];
            // The outer tables have one entry per channel set. Initialize fills them, so before
            // that every entry is null, and any scaler lookup that reaches a table throws
            // NullReferenceException.
            scalerShadersX = new ScriptPixelShader[3][];
            scalerShadersY = new ScriptPixelShader[3][];
        }

        /// <summary>
        /// Releases the shaders first, then tells the GC to skip the finalizer, since that work is
        /// already done.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer runs only if Dispose was never called, because the public Dispose
        /// suppresses finalization.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~ShaderFactory()
        {
            Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // This early return makes disposal idempotent: after the first full pass, later calls
            // do nothing.
            if (disposed)
                return;

            // Only the six per-channel arrays are passed here. The two lookup tables alias them,
            // so releasing the tables as well would reach the same shader objects a second time.
            SafeDispose.Dispose(scalerShadersX0);
            SafeDispose.Dispose(scalerShadersY0);
            SafeDispose.Dispose(scalerShadersX1);
            SafeDispose.Dispose(scalerShadersY1);
            SafeDispose.Dispose(scalerShadersX2);
            SafeDispose.Dispose(scalerShadersY2);

            SafeDispose.Dispose(ref yuvToRgbShader);
            SafeDispose.Dispose(ref yuvLimitedChromaToRgbShader);
            SafeDispose.Dispose(ref rgbToYuvShader);
            SafeDispose.Dispose(ref passThroughShader);
            SafeDispose.Dispose(ref passThroughOpaqueShader);
            SafeDispose.Dispose(ref passThroughOpaqueNormXShader);
            SafeDispose.Dispose(ref passThroughOpaqueNormYShader);
            SafeDispose.Dispose(ref passThroughVertexShader11);
            SafeDispose.Dispose(ref passThroughPixelShader11);

            disposed = true;
        }

        /// <summary>
        /// Must be called after construction and before any getter that reads a table or field.
        /// Direct3D 9 pixel shaders are compiled on Device and the Direct3D 11 pair on Device11.
        /// Each loop compiles slot i from source i of the same channel set and direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(VideoRenderer videoRenderer)
        {
            var a = videoRenderer.Device;
            
            var b = videoRenderer.Device11;

            for (var c = 0; c < 8; c++)
                scalerShadersX0[c] = CreatePixelShader(a, scalerSourcesX0[c]);

            for (var e = 0; e < 14; e++)
                scalerShadersY0[e] = CreatePixelShader(a, scalerSourcesY0[e]);

            for (var g = 0; g < 8; g++)
                scalerShadersX1[g] = CreatePixelShader(a, scalerSourcesX1[g]);

            for (var i = 0; i < 14; i++)
                scalerShadersY1[i] = CreatePixelShader(a, scalerSourcesY1[i]);

            for (var j = 0; j < 8; j++)
                scalerShadersX2[j] = CreatePixelShader(a, scalerSourcesX2[j]);

            for (var k = 0; k < 14; k++)
                scalerShadersY2[k] = CreatePixelShader(a, scalerSourcesY2[k]);

            // The tables store references to the arrays just filled. Lookups through
            // scalerShadersX[c] therefore reach exactly the shaders that Dispose releases through
            // the per-channel fields.
            scalerShadersX[0] = scalerShadersX0;
            
            scalerShadersX[1] = scalerShadersX1;
            
            scalerShadersX[2] = scalerShadersX2;
            
            scalerShadersY[0] = scalerShadersY0;
            
            scalerShadersY[1] = scalerShadersY1;
            
            scalerShadersY[2] = scalerShadersY2;

            // The conversion and pass-through shaders come from resource strings rather than from
            // the scaler source arrays.
            yuvToRgbShader = CreatePixelShader(a, Resources.YuvToRgb);
            yuvLimitedChromaToRgbShader = CreatePixelShader(a, Resources.YuvLimitedChromaToRgb);
            rgbToYuvShader = CreatePixelShader(a, Resources.RgbToYuv);
            passThroughShader = CreatePixelShader(a, Resources.PassThrough);
            passThroughOpaqueShader = CreatePixelShader(a, Resources.PassThroughOpaque);
            passThroughOpaqueNormXShader = CreatePixelShader(a, Resources.PassThroughOpaqueNormX);
            passThroughOpaqueNormYShader = CreatePixelShader(a, Resources.PassThroughOpaqueNormY);
            // The Direct3D 11 vertex and pixel shaders each come from their own resource.
            passThroughVertexShader11 = CreateVertexShader11(b, Resources.PassThroughVS);
            passThroughPixelShader11 = CreatePixelShader11(b, Resources.PassThroughPS);

        }

        /// <summary>
        /// Returns true for every scaler that has a shader in the scaling tables. NearestNeighbour
        /// and Bilinear return false, which matches the null that GetScalingShaderX and
        /// GetScalingShaderY return for them. An ImageScaler value outside the listed cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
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
        /// Selects the horizontal shader from scalerShadersX[(int)channels]; a channels value
        /// outside 0 to 2 makes the array index throw. A null result means the scaler has no
        /// shader. Downscaling uses slots 6 and 7 for every shader-based scaler. Upscaling uses
        /// slot 0 for Softcubic, slot 1 for Bicubic, and a tap-count slot for the rest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetScalingShaderX(IScaler scaler, TextureChannels channels, bool downscaling)
        {
            // Nearest neighbour and bilinear leave here with null before any table lookup, so they
            // return normally even before Initialize has run.
            var a = scaler.ScalerType;
            switch (a)
            {
                case ImageScaler.NearestNeighbour:
                case ImageScaler.Bilinear:
                    return null;
            }

            // When downscaling, the tap count is ignored and only the anti-ringing flag matters: 7
            // when it is on, 6 when it is off. Softcubic has no flag and always gets 6.
            if (downscaling)
            {
                switch (scaler.ScalerType)
                {
                    case ImageScaler.Softcubic:
                        return scalerShadersX[(int) channels][6];

                    case ImageScaler.Bicubic:
                        // The cast relies on ScalerType matching the object's actual class; a
                        // mismatch throws InvalidCastException.
                        var bicubic = (Scaler.Bicubic) scaler;
                        return scalerShadersX[(int) channels][bicubic.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Lanczos:
                        var lanczos = (Scaler.Lanczos) scaler;
                        return scalerShadersX[(int) channels][lanczos.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Spline:
                        var spline = (Scaler.Spline) scaler;
                        return scalerShadersX[(int) channels][spline.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Jinc:
                        var jinc = (Scaler.Jinc) scaler;
                        return scalerShadersX[(int) channels][jinc.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Custom:
                        var custom = (Scaler.Custom) scaler;
                        return scalerShadersX[(int) channels][custom.AntiRingingEnabled ? 7 : 6];

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // In the upscaling path, horizontal shaders have no anti-ringing variants, so the flag
            // is not read anywhere below.
            switch (scaler.ScalerType)
            {
                case ImageScaler.Softcubic:
                    return scalerShadersX[(int) channels][0];

                case ImageScaler.Bicubic:
                    // Bicubic shares slot 1 with the four-tap variants of Lanczos, Spline, Jinc
                    // and Custom.
                    return scalerShadersX[(int) channels][1];

                case ImageScaler.Lanczos:
                    return GetScalerXLanczos((Scaler.Lanczos) scaler, channels);

                case ImageScaler.Spline:
                    return GetScalerXSpline((Scaler.Spline) scaler, channels);

                case ImageScaler.Jinc:
                    return GetScalerXJinc((Scaler.Jinc) scaler, channels);

                case ImageScaler.Custom:
                    return GetScalerXCustom((Scaler.Custom) scaler, channels);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Makes the same choice as GetScalingShaderX over scalerShadersY, except that upscaling
        /// with anti-ringing adds 8 to the tap slot. Example: Lanczos with twelve taps,
        /// anti-ringing on, channels 2 and upscaling gives scalerShadersY[2][4 + 8], which is
        /// scalerShadersY2[12].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetScalingShaderY(IScaler scaler, TextureChannels channels, bool downscaling)
        {
            var a = scaler.ScalerType;
            switch (a)
            {
                case ImageScaler.NearestNeighbour:
                case ImageScaler.Bilinear:
                    return null;
            }

            // The downscaling slots 6 and 7 sit below the anti-ringing range 9 to 13, so the two
            // groups never select the same shader.
            if (downscaling)
            {
                switch (scaler.ScalerType)
                {
                    case ImageScaler.Softcubic:
                        return scalerShadersY[(int) channels][6];

                    case ImageScaler.Bicubic:
                        var bicubic = (Scaler.Bicubic) scaler;
                        return scalerShadersY[(int) channels][bicubic.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Lanczos:
                        var lanczos = (Scaler.Lanczos) scaler;
                        return scalerShadersY[(int) channels][lanczos.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Spline:
                        var spline = (Scaler.Spline) scaler;
                        return scalerShadersY[(int) channels][spline.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Jinc:
                        var jinc = (Scaler.Jinc) scaler;
                        return scalerShadersY[(int) channels][jinc.AntiRingingEnabled ? 7 : 6];

                    case ImageScaler.Custom:
                        var custom = (Scaler.Custom) scaler;
                        return scalerShadersY[(int) channels][custom.AntiRingingEnabled ? 7 : 6];

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            switch (scaler.ScalerType)
            {
                case ImageScaler.Softcubic:
                    // Softcubic uses slot 0 and has no anti-ringing variant in either direction.
                    return scalerShadersY[(int) channels][0];

                case ImageScaler.Bicubic:
                    return GetScalerYBicubic((Scaler.Bicubic) scaler, channels);

                case ImageScaler.Lanczos:
                    return GetScalerYLanczos((Scaler.Lanczos) scaler, channels);

                case ImageScaler.Spline:
                    return GetScalerYSpline((Scaler.Spline) scaler, channels);

                case ImageScaler.Jinc:
                    return GetScalerYJinc((Scaler.Jinc) scaler, channels);

                case ImageScaler.Custom:
                    return GetScalerYCustom((Scaler.Custom) scaler, channels);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// limitChroma picks the limited-chroma conversion; either result is null until Initialize
        /// has run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetYuvToRgbShader(bool limitChroma)
        {
            return limitChroma
                       ? yuvLimitedChromaToRgbShader
                       : yuvToRgbShader;
        }

        /// <summary>
        /// Returns the stored field directly, so every caller receives the same instance owned by
        /// this factory.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetRgbToYuvShader()
        {
            return rgbToYuvShader;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetPassThroughShader()
        {
            return passThroughShader;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetPassThroughOpaqueShader()
        {
            return passThroughOpaqueShader;
        }

        /// <summary>
        /// The NormX and NormY shaders are compiled from separate resources, and each has its own
        /// getter.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetPassThroughOpaqueShaderWithNormX()
        {
            return passThroughOpaqueNormXShader;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShaderEx GetPassThroughOpaqueShaderWithNormY()
        {
            return passThroughOpaqueNormYShader;
        }
        /// <summary>
        /// The Direct3D 11 getters return IShader11 rather than IShaderEx, which keeps them typed
        /// apart from the Direct3D 9 shaders above.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader11 GetPassThroughVertexShader11()
        {
            return passThroughVertexShader11;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IShader11 GetPassThroughPixelShader11()
        {
            return passThroughPixelShader11;
        }

        /// <summary>
        /// Maps taps to slots: Four to 1, Six to 2, Eight to 3, Twelve to 4 and Sixteen to 5. Any
        /// other ScalerTaps value throws ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerXLanczos(Scaler.Lanczos lanczos, TextureChannels channels)
        {
            switch (lanczos.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersX[(int) channels][1];

                case ScalerTaps.Six:
                    return scalerShadersX[(int) channels][2];

                case ScalerTaps.Eight:
                    return scalerShadersX[(int) channels][3];

                case ScalerTaps.Twelve:
                    return scalerShadersX[(int) channels][4];

                case ScalerTaps.Sixteen:
                    return scalerShadersX[(int) channels][5];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Spline accepts only four, six and eight taps, mapped to slots 1 to 3. Twelve or Sixteen
        /// taps reach the default case and throw ArgumentOutOfRangeException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerXSpline(Scaler.Spline spline, TextureChannels channels)
        {
            switch (spline.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersX[(int) channels][1];
                case ScalerTaps.Six:
                    return scalerShadersX[(int) channels][2];
                case ScalerTaps.Eight:
                    return scalerShadersX[(int) channels][3];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same tap-to-slot mapping as the Lanczos lookup, giving slots 1 to 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerXJinc(Scaler.Jinc jinc, TextureChannels channels)
        {
            switch (jinc.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersX[(int) channels][1];

                case ScalerTaps.Six:
                    return scalerShadersX[(int) channels][2];

                case ScalerTaps.Eight:
                    return scalerShadersX[(int) channels][3];

                case ScalerTaps.Twelve:
                    return scalerShadersX[(int) channels][4];

                case ScalerTaps.Sixteen:
                    return scalerShadersX[(int) channels][5];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Custom scalers follow the Lanczos mapping as well: slots 1 to 5 by tap count, and any
        /// other tap value throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerXCustom(Scaler.Custom custom, TextureChannels channels)
        {
            switch (custom.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersX[(int) channels][1];

                case ScalerTaps.Six:
                    return scalerShadersX[(int) channels][2];

                case ScalerTaps.Eight:
                    return scalerShadersX[(int) channels][3];

                case ScalerTaps.Twelve:
                    return scalerShadersX[(int) channels][4];

                case ScalerTaps.Sixteen:
                    return scalerShadersX[(int) channels][5];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Bicubic has no tap count. It uses slot 1, or slot 9 with anti-ringing, which are the
        /// same slots a four-tap Lanczos gets.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerYBicubic(Scaler.Bicubic bicubic, TextureChannels channels)
        {
            var a = bicubic.AntiRingingEnabled;
            return scalerShadersY[(int) channels][1 + (a ? 8 : 0)];
        }

        /// <summary>
        /// The anti-ringing flag is read once and shifts each tap slot by 8. For example, Six taps
        /// gives slot 2, or slot 10 when the flag is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerYLanczos(Scaler.Lanczos lanczos, TextureChannels channels)
        {
            var a = lanczos.AntiRingingEnabled;
            switch (lanczos.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersY[(int) channels][1 + (a ? 8 : 0)];

                case ScalerTaps.Six:
                    return scalerShadersY[(int) channels][2 + (a ? 8 : 0)];

                case ScalerTaps.Eight:
                    return scalerShadersY[(int) channels][3 + (a ? 8 : 0)];

                case ScalerTaps.Twelve:
                    return scalerShadersY[(int) channels][4 + (a ? 8 : 0)];

                case ScalerTaps.Sixteen:
                    return scalerShadersY[(int) channels][5 + (a ? 8 : 0)];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Spline again allows only four to eight taps, giving slots 1 to 3, or 9 to 11 with
        /// anti-ringing; other tap values throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerYSpline(Scaler.Spline spline, TextureChannels channels)
        {
            var a = spline.AntiRingingEnabled;
            switch (spline.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersY[(int) channels][1 + (a ? 8 : 0)];

                case ScalerTaps.Six:
                    return scalerShadersY[(int) channels][2 + (a ? 8 : 0)];

                case ScalerTaps.Eight:
                    return scalerShadersY[(int) channels][3 + (a ? 8 : 0)];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Uses the same layout as the Lanczos vertical lookup: slots 1 to 5, or 9 to 13 with
        /// anti-ringing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerYJinc(Scaler.Jinc jinc, TextureChannels channels)
        {
            var a = jinc.AntiRingingEnabled;
            switch (jinc.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersY[(int) channels][1 + (a ? 8 : 0)];

                case ScalerTaps.Six:
                    return scalerShadersY[(int) channels][2 + (a ? 8 : 0)];

                case ScalerTaps.Eight:
                    return scalerShadersY[(int) channels][3 + (a ? 8 : 0)];

                case ScalerTaps.Twelve:
                    return scalerShadersY[(int) channels][4 + (a ? 8 : 0)];

                case ScalerTaps.Sixteen:
                    return scalerShadersY[(int) channels][5 + (a ? 8 : 0)];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Custom follows the Lanczos vertical layout too: the tap count picks slots 1 to 5, and
        /// anti-ringing moves them to 9 to 13.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IShaderEx GetScalerYCustom(Scaler.Custom custom, TextureChannels channels)
        {
            var a = custom.AntiRingingEnabled;
            switch (custom.TapCount)
            {
                case ScalerTaps.Four:
                    return scalerShadersY[(int) channels][1 + (a ? 8 : 0)];

                case ScalerTaps.Six:
                    return scalerShadersY[(int) channels][2 + (a ? 8 : 0)];

                case ScalerTaps.Eight:
                    return scalerShadersY[(int) channels][3 + (a ? 8 : 0)];

                case ScalerTaps.Twelve:
                    return scalerShadersY[(int) channels][4 + (a ? 8 : 0)];

                case ScalerTaps.Sixteen:
                    return scalerShadersY[(int) channels][5 + (a ? 8 : 0)];

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Passes the source through a format with a single placeholder, which returns the same
        /// text for a non-null string, then builds the shader on the Direct3D 11 device.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static VertexShader11 CreateVertexShader11(SharpDX.Direct3D11.Device a, string b)
        {
            return new VertexShader11(a, string.Format("{0}", b));
        }

        /// <summary>
        /// Builds the pixel shader the same way as the vertex shader above, on the same Direct3D 11
        /// device.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ScriptPixelShader11 CreatePixelShader11(SharpDX.Direct3D11.Device a, string b)
        {
            return new ScriptPixelShader11(a, string.Format("{0}", b));
        }

        /// <summary>
        /// Builds every Direct3D 9 shader in this factory, both the scaler slots and the fixed
        /// shaders. The third constructor argument is true on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ScriptPixelShader CreatePixelShader(SharpDX.Direct3D9.Device a, string b)
        {
            return new ScriptPixelShader(a, string.Format("{0}", b), true);
        }
    }
}
