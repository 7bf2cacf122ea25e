/*
 * Computes colour-conversion coefficients for YUV/RGB pixel shaders and uploads them through an
 * IShader. SetYuvToRgb and SetRgbToYuv share the same setup: GetMaxVal turns the input format into
 * a maximum code value, and the 8-bit head and foot room figures are scaled to that bit depth.
 * Scale and offset pairs derived from these choose between full and limited range. Each
 * colorimetric case then picks the luma weights (BT.601, BT.709 or BT.2020) and the scale used for
 * the chroma vector or matrix. The results are written to the shader as constants keyed by name,
 * such as "CoefRange", "CoefRgb", "CoefYuv", "CoefYBias" and "UvMid".
 */
using System;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer
{
    public static class Colorimetric
    {
        /// <summary>
        /// Luma weights for blue (KB) and red (KR) in each standard; green's weight is 1 - KB - KR,
        /// for example 1 - 0.0722 - 0.2126 = 0.7152 for BT.709.
        /// </summary>
        private const double BT2020_KB = 0.0593;
        private const double BT2020_KR = 0.2627;
        private const double BT709_KB = 0.0722;
        private const double BT709_KR = 0.2126;
        private const double BT601_KB = 0.114;
        private const double BT601_KR = 0.299;

        /// <summary>
        /// Limited-range margins in 8-bit codes: luma spans 16..235, giving 16 of foot room and 20
        /// of head room up to 255. MAX_VAL_8_BIT is the 8-bit code count used to scale these
        /// margins to other depths.
        /// </summary>
        private const double Y_HEADROOM_8_BIT = 20.0;
        private const double HEADFOOTROOM_8_BIT = 16.0;
        private const double MAX_VAL_8_BIT = 256.0;

        public static void SetYuvToRgb(IShader shader, YuvColorimetric colorimetric,
            FrameBufferInputFormat inputFormat, bool toRgbLimited, bool limitChroma)
        {
            // At 8 bits, maxVal 255 gives the scale (255+1)/256 = 1, so yHeadroom is 20,
            // headFootroom 16, valRange 128, maxY 235 and limY 219. At 10 bits (1023) each value
            // is multiplied by 4, giving 80, 64, 512, 943 and 879.
            var maxVal = (double) GetMaxVal(inputFormat);
            var yHeadroom = Y_HEADROOM_8_BIT*(maxVal + 1)/MAX_VAL_8_BIT;
            var headFootroom = HEADFOOTROOM_8_BIT*(maxVal + 1)/MAX_VAL_8_BIT;
            var valRange = (maxVal + 1)/2;
            var maxY = maxVal - yHeadroom;
            var limY = maxY - headFootroom;

            // limitScaler and limitOffset compress a normalised full-range value into limited
            // range: at 8 bits these are 219/255 ≈ 0.859 and 16/255 ≈ 0.063. The inverse pair
            // holds the reciprocal scale 255/219 ≈ 1.164 and the negated offset.
            var limitScaler = (float) (limY/maxVal);
            var limitOffset = (float) (headFootroom/maxVal);

            var limitInverseScaler = (float) (maxVal/limY);
            var limitInverseOffset = (float) (-headFootroom/maxVal);

            // uvMid is the normalised chroma centre (128/255 ≈ 0.502). uvScaler (255/128 ≈ 1.992)
            // stretches full-range chroma, and uvInverseScaler (255/112 ≈ 2.277) stretches chroma
            // whose span has been narrowed by the foot room.
            var uvMid = (float) (valRange/maxVal);
            var uvScaler = (float) (maxVal/valRange);
            var uvInverseScaler = (float) (maxVal/(valRange - headFootroom));

            // The scale/offset pair (1, 0) leaves values unchanged.
            var coefRangeIdentity = new Vector2(1, 0);

            var coefRangeToRgbLimited = new Vector2(limitScaler, limitOffset);
            var coefRgbBt601ToRgbLimited = GetCoefRgbVector(BT601_KR, BT601_KB, uvInverseScaler);
            var coefRgbBt709ToRgbLimited = GetCoefRgbVector(BT709_KR, BT709_KB, uvInverseScaler);
            var coefRgbBt2020ToRgbLimited = GetCoefRgbVector(BT2020_KR, BT2020_KB, uvInverseScaler);

            var coefRangeFromRgbLimited = new Vector2(limitInverseScaler, limitInverseOffset);
            var coefRgbBt601ToRgbFull = GetCoefRgbVector(BT601_KR, BT601_KB, uvScaler);
            var coefRgbBt709ToRgbFull = GetCoefRgbVector(BT709_KR, BT709_KB, uvScaler);
            var coefRgbBt2020ToRgbFull = GetCoefRgbVector(BT2020_KR, BT2020_KB, uvScaler);

            Vector2 coefRange;
            Vector4 coefRgb;
            Vector3 rgb2YuvMatrixRow0;

            // Each branch picks the range pair, the luma weights and the chroma vector. For the
            // ...ToRgb cases with toRgbLimited set, the chroma scale is uvScaler*limitScaler,
            // which is 219/128 ≈ 1.711 at 8 bits, so chroma is compressed along with luma.
            switch (colorimetric)
            {
                case YuvColorimetric.Bt601ToRgb:
                    coefRange = toRgbLimited ? coefRangeToRgbLimited : coefRangeIdentity;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT601_KB, BT601_KR);
                    coefRgb = toRgbLimited ? GetCoefRgbVector(BT601_KR, BT601_KB, uvScaler*limitScaler) : coefRgbBt601ToRgbFull;
                    break;

                case YuvColorimetric.Bt709ToRgb:
                    coefRange = toRgbLimited ? coefRangeToRgbLimited : coefRangeIdentity;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT709_KB, BT709_KR);
                    coefRgb = toRgbLimited ? GetCoefRgbVector(BT709_KR, BT709_KB, uvScaler*limitScaler) : coefRgbBt709ToRgbFull;
                    break;

                case YuvColorimetric.Bt2020ToRgb:
                    coefRange = toRgbLimited ? coefRangeToRgbLimited : coefRangeIdentity;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT2020_KB, BT2020_KR);
                    coefRgb = toRgbLimited ? GetCoefRgbVector(BT2020_KR, BT2020_KB, uvScaler*limitScaler) : coefRgbBt2020ToRgbFull;
                    break;

                // In the RgbTo... cases the flag's roles are swapped. With toRgbLimited true, the
                // range pair is the identity and the full-range chroma vector is used; otherwise
                // the range is expanded with the inverse pair and chroma uses uvInverseScaler.
                case YuvColorimetric.RgbToBt601:
                    coefRange = toRgbLimited ? coefRangeIdentity : coefRangeFromRgbLimited;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT601_KB, BT601_KR);
                    coefRgb = toRgbLimited ? coefRgbBt601ToRgbFull : coefRgbBt601ToRgbLimited;
                    break;

                case YuvColorimetric.RgbToBt709:
                    coefRange = toRgbLimited ? coefRangeIdentity : coefRangeFromRgbLimited;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT709_KB, BT709_KR);
                    coefRgb = toRgbLimited ? coefRgbBt709ToRgbFull : coefRgbBt709ToRgbLimited;
                    break;

                case YuvColorimetric.RgbToBt2020:
                    coefRange = toRgbLimited ? coefRangeIdentity : coefRangeFromRgbLimited;
                    rgb2YuvMatrixRow0 = GetRgb2YuvMatrixRow0(BT2020_KB, BT2020_KR);
                    coefRgb = toRgbLimited ? coefRgbBt2020ToRgbFull : coefRgbBt2020ToRgbLimited;
                    break;

                // Any other enum value throws before any constant is written.
                default:
                    throw new ArgumentOutOfRangeException("colorimetric");
            }

            shader.SetConstant("CoefRange", coefRange, isDynamic: true);
            shader.SetConstant("CoefRgb", coefRgb, isDynamic: true);
            shader.SetConstant("UvMid", uvMid, isDynamic: true);
            // The luma row is uploaded only when chroma limiting is requested; otherwise this call
            // writes no value for it.
            if (limitChroma)
            {
                shader.SetConstant("Rgb2YuvMatrixRow0", rgb2YuvMatrixRow0, isDynamic: true);
            }
        }

        /// <summary>
        /// Returns the luma weights in R, G, B order. They sum to 1, so white (1,1,1) maps to a
        /// luma of 1.
        /// </summary>
        private static Vector3 GetRgb2YuvMatrixRow0(double kb, double kr)
        {
            return new Vector3((float) kr, (float) (1 - kb - kr), (float) kb);
        }

        /// <summary>
        /// Builds a 3x3 matrix and a luma bias. The matrix's first row yields luma and its other
        /// two rows yield the two colour differences, using the same depth-scaled margins as
        /// SetYuvToRgb.
        /// </summary>
        public static void SetRgbToYuv(IShader shader, YuvColorimetric colorimetric,
            FrameBufferInputFormat inputFormat, bool fromRgbLimited)
        {
            var maxVal = (double) GetMaxVal(inputFormat);
            var yHeadroom = Y_HEADROOM_8_BIT*(maxVal + 1)/MAX_VAL_8_BIT;
            var headFootroom = HEADFOOTROOM_8_BIT*(maxVal + 1)/MAX_VAL_8_BIT;
            var valRange = (maxVal + 1)/2;
            var maxY = maxVal - yHeadroom;
            var limY = maxY - headFootroom;

            var limitScaler = (float) (limY/maxVal);
            var limitOffset = (float) (headFootroom/maxVal);

            var limitInverseScaler = (float) (maxVal/limY);
            var limitInverseOffset = (float) (-headFootroom/maxVal);

            var uvMid = (float) (valRange/maxVal);
            // uvLimitedRange is half the chroma span in limited range, normalised: (128 - 16)/255
            // ≈ 0.439 at 8 bits, against uvMid ≈ 0.502 for full range.
            var uvLimitedRange = (float) ((valRange - headFootroom)/maxVal);

            Matrix3x3 coefYuvMatrix;

            float coefYBias;
            // For the ...ToRgb cases with fromRgbLimited set, luma is scaled by 255/219 and biased
            // by -16/255. For the RgbTo... cases without it, luma is scaled by 219/255 and biased
            // by +16/255. The remaining combinations use a scale of 1 and a bias of 0.
            switch (colorimetric)
            {
                case YuvColorimetric.Bt601ToRgb:
                    coefYBias = fromRgbLimited ? limitInverseOffset : 0;
                    coefYuvMatrix = GetCoefYuvMatrix(BT601_KR, BT601_KB,
                        fromRgbLimited ? limitInverseScaler : 1,
                        fromRgbLimited ? uvLimitedRange : uvMid);
                    break;

                case YuvColorimetric.Bt709ToRgb:
                    coefYBias = fromRgbLimited ? limitInverseOffset : 0;
                    coefYuvMatrix = GetCoefYuvMatrix(BT709_KR, BT709_KB,
                        fromRgbLimited ? limitInverseScaler : 1,
                        fromRgbLimited ? uvLimitedRange : uvMid);
                    break;

                case YuvColorimetric.Bt2020ToRgb:
                    coefYBias = fromRgbLimited ? limitInverseOffset : 0;
                    coefYuvMatrix = GetCoefYuvMatrix(BT2020_KR, BT2020_KB,
                        fromRgbLimited ? limitInverseScaler : 1,
                        fromRgbLimited ? uvLimitedRange : uvMid);
                    break;

                case YuvColorimetric.RgbToBt601:
                    coefYBias = fromRgbLimited ? 0 : limitOffset;
                    coefYuvMatrix = GetCoefYuvMatrix(BT601_KR, BT601_KB,
                        fromRgbLimited ? 1 : limitScaler,
                        fromRgbLimited ? uvMid : uvLimitedRange);
                    break;

                case YuvColorimetric.RgbToBt709:
                    coefYBias = fromRgbLimited ? 0 : limitOffset;
                    coefYuvMatrix = GetCoefYuvMatrix(BT709_KR, BT709_KB,
                        fromRgbLimited ? 1 : limitScaler,
                        fromRgbLimited ? uvMid : uvLimitedRange);
                    break;

                case YuvColorimetric.RgbToBt2020:
                    coefYBias = fromRgbLimited ? 0 : limitOffset;
                    coefYuvMatrix = GetCoefYuvMatrix(BT2020_KR, BT2020_KB,
                        fromRgbLimited ? 1 : limitScaler,
                        fromRgbLimited ? uvMid : uvLimitedRange);
                    break;

                // Unknown colorimetric values throw before any constant is written.
                default:
                    throw new ArgumentOutOfRangeException("colorimetric");
            }

            shader.SetConstant("CoefYBias", coefYBias, isDynamic: true);
            shader.SetConstant("CoefYuv", coefYuvMatrix, isDynamic: true);
            shader.SetConstant("UvMid", uvMid, isDynamic: true);
        }

        /// <summary>
        /// Maps each listed format to its maximum code value: 255 for the 8-bit group, 1023 for the
        /// 10-bit group and 65535 for the 16-bit group. Unlisted formats throw.
        /// </summary>
        private static int GetMaxVal(FrameBufferInputFormat inputFormat)
        {
            switch (inputFormat)
            {
                case FrameBufferInputFormat.Yv12:
                case FrameBufferInputFormat.Nv12:
                case FrameBufferInputFormat.UYVY:
                case FrameBufferInputFormat.YUY2:
                case FrameBufferInputFormat.Yv12A:
                case FrameBufferInputFormat.Nv12A:
                case FrameBufferInputFormat.Yv12I:
                case FrameBufferInputFormat.Nv12I:
                    return (1 << 8) - 1;
                case FrameBufferInputFormat.P010:
                case FrameBufferInputFormat.Yv12Dx9:
                case FrameBufferInputFormat.Nv12Dx9:
                    return (1 << 10) - 1;
                case FrameBufferInputFormat.P016:
                case FrameBufferInputFormat.Yv12Dx9I:
                case FrameBufferInputFormat.Nv12Dx9I:
                case FrameBufferInputFormat.Yv12Dx11:
                    return (1 << 16) - 1;
                default:
                    throw new ArgumentOutOfRangeException("inputFormat");
            }
        }

        /// <summary>
        /// Gives the standard colour-difference-to-RGB terms: R from V, G from V, G from U and B
        /// from U, each scaled by range. For BT.709 with uvScaler ≈ 1.992 this gives about (1.569,
        /// -0.466, -0.187, 1.848).
        /// </summary>
        private static Vector4 GetCoefRgbVector(double kr, double kb, double range)
        {
            return new Vector4(
                (float) (range*(1 - kr)),
                (float) (-(range*(1 - kr)*kr/(1 - (kr + kb)))),
                (float) (-(range*(1 - kb)*kb/(1 - (kr + kb)))),
                (float) (range*(1 - kb)));
        }

        /// <summary>
        /// The first row is the luma weights scaled by range1. The second and third rows are (B -
        /// Y)/(1 - kb) and (R - Y)/(1 - kr), each scaled by range2, so pure blue (0,0,1) gives
        /// exactly range2 on the second row.
        /// </summary>
        private static Matrix3x3 GetCoefYuvMatrix(double kr, double kb, double range1, double range2)
        {
            return new Matrix3x3(
                (float) (range1*kr), (float) (range1*(1 - kb - kr)), (float) (range1*kb),
                (float) (-(range2*kr/(1 - kb))), (float) (-((range2*(1 - kb - kr))/(1 - kb))), (float) (range2),
                (float) (range2), (float) (-((range2*(1 - kb - kr))/(1 - kr))), (float) (-((range2*kb)/(1 - kr))));
        }
    }
}
