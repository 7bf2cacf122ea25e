/*
 * Computes the constants for converting between YUV and RGB and uploads them to a shader through
 * IShader.SetConstant. Both public methods first derive level values from GetRange's maximum code
 * value for the input format. They then choose the coefficients and scales for the colorimetry and
 * range mode, build vectors or a matrix with the private helpers, and write named constants. An
 * unknown colorimetry or input format throws ArgumentOutOfRangeException before any constant is
 * written.
 */
using System;
using System.Runtime.CompilerServices;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer
{
    //i.e. http://www.equasys.de/colorconversion.html
    //Chroma Sub-Sampling: http://en.wikipedia.org/wiki/Chroma_subsampling
    //LumaChroma: http://en.wikipedia.org/wiki/YCbCr#YCbCr

    public static class Colorimetric
    {
        /// <summary>
        /// Sets the constants for the YUV-to-RGB direction. toRgbLimited chooses whether the output
        /// keeps the reduced level range. limitChroma only decides whether rgb_luma_weights is
        /// uploaded; lumaWeights is computed either way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetYuvToRgb(
            IShader shader, 
            YuvColorimetric colorimetric,
            FrameBufferInputFormat inputFormat,
            bool toRgbLimited,
            bool limitChroma)
        {
            // Level values scale with the maximum code: with range 255, range + 1 is 256, so luma
            // = 20, black = 16, gray = 128, chroma = 235 and zerochroma = 219. With range 1023
            // they become 80, 64, 512, 943 and 879.
            int range = GetRange(inputFormat);
            double luma = 20.0*(range + 1.0)/0x100;
            double black = 16.0*(range + 1.0)/0x100;
            double gray = (range + 1.0)/2.0;
            double chroma = range - luma;
            double zerochroma = chroma - black;
            // At range 255, chromaScale ≈ 0.859, chromaOffset ≈ 0.063, invChromaScale ≈ 1.164 (its
            // reciprocal), lumaOffset ≈ 0.502, invLumaScale ≈ 1.992 and invLumaScaleLimited =
            // 255/112 ≈ 2.277.
            float chromaScale = (float)(zerochroma/range);
            float chromaOffset = (float)(black/range);
            float invChromaScale = (float)(range / zerochroma);
            float invChromaOffset = (float)(-black / range);
            float lumaOffset = (float)(gray/range);
            float invLumaScale = (float)(range / gray);
            float invLumaScaleLimited = (float)(range / (gray - black));

            // Each Vector2 is a (scale, offset) pair; (1, 0) is the unchanged case.
            var limits = new Vector2(1.0f, 0.0f);
            var limitChromaScaleOffset = new Vector2(chromaScale, chromaOffset);
            var invLimitChromaScaleOffset = new Vector2(invChromaScale, invChromaOffset);
            Vector3 lumaWeights;
            Vector4 yuvToRgbWeights;
            switch (colorimetric)
            {
                // In the full-range cases a limited output gets the compressing pair (chromaScale,
                // chromaOffset), and the luma scale is multiplied by chromaScale, e.g. 1.992 ×
                // 0.859 ≈ 1.711 at 8 bits.
                case YuvColorimetric.FullRangePc601:
                    // The BT.601 standard specifies Kb = 0.114; Kr = 0.299; Kg = 0.587

                    limits = toRgbLimited ? limitChromaScaleOffset : limits;

                    // GetLumaWeights takes blue then red, but GetYuvToRgbWeights takes red then
                    // blue.
                    lumaWeights = GetLumaWeights(0.114, 0.299);
                    // For BT.601 with scale 1.992 the vector is about (1.397, -0.711, -0.343,
                    // 1.765).
                    yuvToRgbWeights = GetYuvToRgbWeights(0.299, 0.114, toRgbLimited ? invLumaScale*chromaScale : invLumaScale);
                    break;

                case YuvColorimetric.FullRangePc709:
                    // The BT.709 standard specifies Kb = 0.0722; Kr = 0.2126; Kg = 0.7152
                    
                    limits = toRgbLimited ? limitChromaScaleOffset : limits;

                    lumaWeights = GetLumaWeights(0.0722, 0.2126);
                    yuvToRgbWeights = GetYuvToRgbWeights(0.2126, 0.0722, toRgbLimited ? invLumaScale*chromaScale : invLumaScale);
                    break;

                case YuvColorimetric.FullRangePc2020:
                    // The BT.2020 standard specifies Kb = 0.0593; Kr = 0.2627; Kg = 0.6780

                    limits = toRgbLimited ? limitChromaScaleOffset : limits;

                    lumaWeights = GetLumaWeights(0.0593, 0.2627);
                    yuvToRgbWeights = GetYuvToRgbWeights(0.2627, 0.0593, toRgbLimited ? invLumaScale*chromaScale : invLumaScale);
                    break;

                // The ITU cases invert the choice: a full-range output gets the expanding pair
                // (invChromaScale, invChromaOffset) and the scale invLumaScaleLimited (≈ 2.277 at
                // 8 bits). A limited output keeps (1, 0) and plain invLumaScale.
                case YuvColorimetric.ItuBt601:
                    // The BT.601 standard specifies Kb = 0.114; Kr = 0.299; Kg = 0.587

                    limits = toRgbLimited ? limits : invLimitChromaScaleOffset;

                    lumaWeights = GetLumaWeights(0.114, 0.299);
                    yuvToRgbWeights = GetYuvToRgbWeights(0.299, 0.114, toRgbLimited ? invLumaScale : invLumaScaleLimited);
                    break;

                case YuvColorimetric.ItuBt709:
                    // The BT.709 standard specifies Kb = 0.0722; Kr = 0.2126; Kg = 0.7152

                    limits = toRgbLimited ? limits : invLimitChromaScaleOffset;

                    lumaWeights = GetLumaWeights(0.0722, 0.2126);
                    yuvToRgbWeights = GetYuvToRgbWeights(0.2126, 0.0722, toRgbLimited ? invLumaScale : invLumaScaleLimited);
                    break;

                case YuvColorimetric.ItuBt2020:
                    // The BT.2020 standard specifies Kb = 0.0593; Kr = 0.2627; Kg = 0.6780

                    limits = toRgbLimited ? limits : invLimitChromaScaleOffset;

                    lumaWeights = GetLumaWeights(0.0593, 0.2627);
                    yuvToRgbWeights = GetYuvToRgbWeights(0.2627, 0.0593, toRgbLimited ? invLumaScale : invLumaScaleLimited);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            shader.SetConstant("yuv_to_rgb_limit", limits, true);
            shader.SetConstant("yuv_to_rgb_limit_luma", yuvToRgbWeights, true);
            // gray/range does not depend on the colorimetry or on toRgbLimited.
            shader.SetConstant("yuv_to_rgb_offset", lumaOffset, true);
            // When limitChroma is false, this call leaves rgb_luma_weights unwritten.
            if (limitChroma)
            {
                shader.SetConstant("rgb_luma_weights", lumaWeights, true);
            }
        }

        /// <summary>
        /// Returns (Kr, 1 − Kb − Kr, Kb) in R, G, B order; BT.601 gives (0.299, 0.587, 0.114).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector3 GetLumaWeights(double weight_b, double weight_r)
        {
            return new Vector3((float) weight_r, (float) (1.0 - weight_b - weight_r), (float) weight_b);
        }

        /// <summary>
        /// With Kg = 1 − Kr − Kb, the four components are s·(1 − Kr), −s·(1 − Kr)·Kr/Kg, −s·(1 −
        /// Kb)·Kb/Kg and s·(1 − Kb), where s is scaleLuma.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Vector4 GetYuvToRgbWeights(double weight_r, double weight_b, double scaleLuma)
        {
            double inv_weight_r = 1.0 - weight_r;
            double inv_weight_b = 1.0 - weight_b;
            double weight_g = 1.0 - (weight_r + weight_b);
            return new Vector4(
                (float) (scaleLuma*inv_weight_r),
                (float) (-(scaleLuma*inv_weight_r*weight_r/weight_g)),
                (float) (-(scaleLuma*inv_weight_b*weight_b/weight_g)),
                (float) (scaleLuma*inv_weight_b)
                );
        }

        /// <summary>
        /// Sets the constants for the RGB-to-YUV direction: a luma offset, a 3×3 matrix and
        /// yuv_to_rgb_offset. fromRgbLimited says whether the incoming RGB already has the reduced
        /// level range.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetRgbToYuv(
            IShader shader, 
            YuvColorimetric colorimetric,
            FrameBufferInputFormat inputFormat,
            bool fromRgbLimited)
        {
            int range = GetRange(inputFormat);
            double luma = 20.0*(range + 1.0)/0x100;
            double black = 16.0*(range + 1.0)/0x100;
            double gray = (range + 1.0)/2.0;
            double chroma = range - luma;
            double zerochroma = chroma - black;
            float chromaScale = (float) (zerochroma/range);
            float chromaOffset = (float) (black/range);
            float invChromaScale = (float) (range/zerochroma);
            float invChromaOffset = (float) (-black/range);
            // At 8 bits lumaScale ≈ 0.502 and lumaScaleLimited = 112/255 ≈ 0.439. Both are passed
            // as scaleG, which scales the two chroma rows.
            float lumaScale = (float) (gray/range);
            float lumaScaleLimited = (float) ((gray - black)/range);

            float yoffset;

            SharpDX.Matrix3x3 rgb_to_yuv;

            switch (colorimetric)
            {
                // In the full-range cases a limited input stretches the first matrix row by
                // invChromaScale (≈ 1.164) and sets yoffset to invChromaOffset (≈ −0.063). A
                // full-range input keeps that row unscaled with zero offset.
                case YuvColorimetric.FullRangePc601:
                    yoffset = fromRgbLimited ? invChromaOffset : 0.0f;

                    // The BT.601 standard specifies Kb = 0.114; Kr = 0.299; Kg = 0.587

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.299,
                        0.114,
                        (fromRgbLimited ? invChromaScale : 1.0f),
                        (fromRgbLimited ? lumaScaleLimited : lumaScale)
                        );
                    break;

                case YuvColorimetric.FullRangePc709:
                    yoffset = fromRgbLimited ? invChromaOffset : 0.0f;

                    // The BT.709 standard specifies Kb = 0.0722; Kr = 0.2126; Kg = 0.7152

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.2126,
                        0.0722,
                        (fromRgbLimited ? invChromaScale : 1.0f),
                        (fromRgbLimited ? lumaScaleLimited : lumaScale)
                        );
                    break;

                case YuvColorimetric.FullRangePc2020:
                    yoffset = fromRgbLimited ? invChromaOffset : 0.0f;

                    // The BT.2020 standard specifies Kb = 0.0593; Kr = 0.2627; Kg = 0.6780

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.2627,
                        0.0593,
                        (fromRgbLimited ? invChromaScale : 1.0f),
                        (fromRgbLimited ? lumaScaleLimited : lumaScale)
                        );
                    break;

                // The ITU cases mirror this: a full-range input scales the first row by
                // chromaScale (≈ 0.859) and sets yoffset to chromaOffset, while a limited input
                // keeps that row unscaled with zero offset.
                case YuvColorimetric.ItuBt601:
                    yoffset = fromRgbLimited ? 0.0f : chromaOffset;

                    // The BT.601 standard specifies Kb = 0.114; Kr = 0.299; Kg = 0.587

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.299,
                        0.114,
                        (fromRgbLimited ? 1.0f : chromaScale),
                        (fromRgbLimited ? lumaScale : lumaScaleLimited)
                        );
                    break;

                case YuvColorimetric.ItuBt709:
                    yoffset = fromRgbLimited ? 0.0f : chromaOffset;

                    // The BT.709 standard specifies Kb = 0.0722; Kr = 0.2126; Kg = 0.7152

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.2126,
                        0.0722,
                        (fromRgbLimited ? 1.0f : chromaScale),
                        (fromRgbLimited ? lumaScale : lumaScaleLimited)
                        );
                    break;

                case YuvColorimetric.ItuBt2020:
                    yoffset = fromRgbLimited ? 0.0f : chromaOffset;

                    // The BT.2020 standard specifies Kb = 0.0593; Kr = 0.2627; Kg = 0.6780

                    rgb_to_yuv = GetRgbToYuvMatrix(
                        0.2627,
                        0.0593,
                        (fromRgbLimited ? 1.0f : chromaScale),
                        (fromRgbLimited ? lumaScale : lumaScaleLimited)
                        );
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            shader.SetConstant("rgb_to_yuv_offset_y", yoffset, true);
            shader.SetConstant("rgb_to_yuv", rgb_to_yuv, true);
            // lumaScale equals lumaOffset in SetYuvToRgb for the same format, so both directions
            // write the same value here.
            shader.SetConstant("yuv_to_rgb_offset", lumaScale, true);
        }

        /// <summary>
        /// Maps each format to its largest code value: 255 (2^8 − 1), 1023 (2^10 − 1) or 65535
        /// (2^16 − 1). Any other format throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetRange(FrameBufferInputFormat inputFormat)
        {
            switch (inputFormat)
            {
                case FrameBufferInputFormat.Rgb24:
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.Yuy2:
                case FrameBufferInputFormat.Uyvy:
                case FrameBufferInputFormat.Rgb32:
                case FrameBufferInputFormat.Yv24:
                case FrameBufferInputFormat.Ayuv:
                    return 0xFF;

                case FrameBufferInputFormat.Y410:
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.P210:
                    return 0x3FF;

                case FrameBufferInputFormat.Y416:
                case FrameBufferInputFormat.P016:
                case FrameBufferInputFormat.P216:
                case FrameBufferInputFormat.Rgb48:
                    return 0xFFFF;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The rows in constructor order are scaleR·(Kr, Kg, Kb); scaleG·(−Kr/(1 − Kb), −Kg/(1 −
        /// Kb), 1); and scaleG·(1, −Kg/(1 − Kr), −Kb/(1 − Kr)). For BT.601 with scaleG ≈ 0.502 the
        /// second row is about (−0.169, −0.333, 0.502).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Matrix3x3 GetRgbToYuvMatrix(
            double weight_r, double weight_b, double scaleR, double scaleG)
        {
            double inv_weight_r_y = 1.0 - weight_r;
            double inv_weight_b_x = 1.0 - weight_b;
            double h = 1 - (weight_r + weight_b);
            return new Matrix3x3(
                (float) (scaleR*weight_r),
                (float) (scaleR*h),
                (float) (scaleR*weight_b),
                (float) (-(scaleG*weight_r/inv_weight_b_x)),
                (float) (-(scaleG*h/inv_weight_b_x)),
                (float) scaleG,
                (float) scaleG,
                (float) (-(scaleG*h/inv_weight_r_y)),
                (float) (-(scaleG*weight_b/inv_weight_r_y))
                );
        }
    }
}
