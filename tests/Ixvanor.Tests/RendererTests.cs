/*
 * Tests for the D3D9 video renderer and the pure code behind it. One test builds a full renderer
 * on the main window inside Ui.Run and pushes a single frame through Render and Present. The
 * others call smaller pieces directly: YUV-to-RGB matrices, Bessel J1, scaler kernels, dither
 * constants, target-rectangle geometry, native plane converters and OpenCL device info. The colour
 * and dither tests hand a RecordingShader to the code under test and read back, by name, the
 * constants it set. The target-rectangle tests set private fields by reflection on a renderer
 * whose constructor never ran, and AssertPlanes runs native converters on pinned buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Ixvanor.D3D9VideoRenderer;
using Ixvanor.D3D9VideoRenderer.Ditherer;
using Ixvanor.D3D9VideoRenderer.Scaler;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Ixvanor.Utilities;
using Ixvanor.VideoFrameServices;
using Ixvanor.VideoPlayer.UserControls;
using SharpDX;
using Xunit;

namespace Ixvanor.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// The renderer is created on the main window's video panel with the settings' composer, as
        /// VideoPlayer creates it, on the stand-in device and native libraries; a video frame passes
        /// through it (Render, Present) with no render-script error, the final pass is looked up by
        /// both scalers, and it closes cleanly.
        /// </summary>
        [Fact]
        public void OnTheVideoPanelAFrameIsRenderedAndPresented()
        {
            Ui.Run(form =>
            {
                // Ui.Field looks these fields up by string, so renaming m_VideoPanel or m_Config
                // on the form shows up only when the test runs, not at compile time.
                var panel = Ui.Field<VideoPanel>(form, "m_VideoPanel");
                var settings = Ui.Field<Ixvanor.Config.Configuration>(form, "m_Config").VideoRendererSettings;
                // The using block disposes the renderer before the check at the end, so that check
                // sees the form after the renderer has closed.
                using (var renderer = new VideoRenderer(panel, form, settings.FrameComposerType, settings.AdapterId,
                    settings.UseFlipEx, settings.NoWindowedVSync, settings.DebugDx11))
                {
                    renderer.FlushRenderQueue();
                    // A 160x120 NV12 frame with a 4:3 aspect, which matches its pixel size
                    // (160/120 = 4/3).
                    renderer.SetVideoParams("test", FrameBufferInputFormat.Nv12, 160, 120, 4, 3, InterlaceFlags.None, 10);
                    // NV12 is a full-size luma plane (160*120 = 19200 bytes) plus interleaved
                    // half-size chroma (80*60*2 = 9600 bytes), 28800 bytes in all. The contents
                    // are left uninitialised because only the pipeline is exercised, not pixel
                    // values.
                    var frame = Marshal.AllocHGlobal(160*120*3/2);
                    try
                    {
                        // Frame index 0 with empty companion arrays, so none of those extra items
                        // are passed.
                        Assert.True(renderer.Render(0, frame, new IntPtr[0], new Size[0], new SharpDX.RectangleF[0]));
                        // The return value and result.Success are asserted separately; the second
                        // out value is discarded.
                        Assert.True(renderer.Present(true, false, out var result, out _));
                        Assert.True(result.Success);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(frame);
                    }
                    // This is checked after the frame has gone through, so an error raised while
                    // rendering is caught too.
                    Assert.False(renderer.RenderScriptError);

                    // The final pass is picked by function and by both scalers: unpacking with no
                    // dither (1), Lanczos 4-tap luma (2) and point chroma (0) load their own shader.
                    var finalPass = Ui.Field<ShaderFactory>(renderer, "m_ShaderFactory").GetFinalPassShader(
                        new LanczosLuma(ScalerTaps.Four, false), false, new HwPointChroma(), false,
                        Ui.Field<DitherNone>(renderer, "m_NoDitherer"), false, false);
                    // The file name is read from the private shaderFile field of the Shader base
                    // type. Its first three parts are the codes named above, in order: dither 1,
                    // luma 2, chroma 0.
                    Assert.Equal("1.2.0.ldr.wd.hlsl", typeof(Ixvanor.D3D9VideoRenderer.Shader.Shader)
                        .GetField("shaderFile", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(finalPass));
                    // Shows that the shader was given bytecode, not just a file name.
                    Assert.NotNull(finalPass.Bytecode);
                }
                // This still runs on the Ui.Run callback, after the renderer's dispose, and
                // requires the host form to stay visible.
                Assert.True(form.Visible);
            });
        }

        /// <summary>
        /// PC-range YUV to full-range RGB uses the standards' matrices (chroma normalised to 255
        /// around 128, so 2 * 255/256 of a unit); TV-range YUV is first stretched (luma by 255/219
        /// after removing 16, chroma by 255/224), which gives the familiar TV-range coefficients
        /// (1.596 for BT.601, 1.793 for BT.709).
        /// </summary>
        [Theory]
        [InlineData(YuvColorimetric.FullRangePc601, 1.396523, -0.711347, -0.342792, 1.765078)]
        [InlineData(YuvColorimetric.FullRangePc709, 1.568648, -0.466296, -0.186593, 1.848352)]
        [InlineData(YuvColorimetric.FullRangePc2020, 1.46884, -0.569121, -0.16391, 1.874051)]
        [InlineData(YuvColorimetric.ItuBt601, 1.596027, -0.812968, -0.391762, 2.017232)]
        [InlineData(YuvColorimetric.ItuBt709, 1.792741, -0.532909, -0.213249, 2.112402)]
        [InlineData(YuvColorimetric.ItuBt2020, 1.678674, -0.650424, -0.187326, 2.141772)]
        public void YuvToFullRangeRgbMatrices(YuvColorimetric colorimetric, double rv, double gv, double gu, double bu)
        {
            // The shader only records constants, so the matrices can be checked without a device.
            var shader = new RecordingShader();
            Colorimetric.SetYuvToRgb(shader, colorimetric, FrameBufferInputFormat.Nv12, false, true);
            // Worked example, BT.601 red from V: PC range gives 1.402 * 255/256 = 1.396523; TV
            // range gives 1.402 * 255/224 = 1.596027.
            AssertVector(new Vector4((float) rv, (float) gv, (float) gu, (float) bu), (Vector4) shader.Values["yuv_to_rgb_limit_luma"]);
            // This relies on enum order: every TV-range colorimetric compares at or above ItuBt601
            // and every PC-range one below it, so reordering the enum breaks the test.
            var tvRange = colorimetric >= YuvColorimetric.ItuBt601;
            // TV-range luma is stretched by 255/219 after subtracting 16/255; PC range is the
            // identity pair (1, 0).
            AssertVector(tvRange ? new Vector2(255f/219, -16f/255) : new Vector2(1, 0), (Vector2) shader.Values["yuv_to_rgb_limit"]);
            // The chroma centre for 8-bit input is 128 in 0..255 units.
            Assert.Equal(128f/255, (float) shader.Values["yuv_to_rgb_offset"], 5);
            // With these flag values the luma weights are set as well; the next test shows a
            // combination that leaves them out.
            Assert.True(shader.Values.ContainsKey("rgb_luma_weights"));
        }

        [Fact]
        public void LimitedRgbOutputAndTenBitInput()
        {
            var shader = new RecordingShader();
            // Ten-bit P010 input with the limited-output flag set: luma is scaled by 879/1023 and
            // lifted by 64/1023, in 1023 units.
            Colorimetric.SetYuvToRgb(shader, YuvColorimetric.FullRangePc709, FrameBufferInputFormat.P010, true, false);
            AssertVector(new Vector2(879f/1023, 64f/1023), (Vector2) shader.Values["yuv_to_rgb_limit"]);
            // Chroma is narrowed like luma: 879/1023 of the PC range's 1023/512.
            AssertVector(new Vector4(1.351806f, -0.401837f, -0.160799f, 1.592844f), (Vector4) shader.Values["yuv_to_rgb_limit_luma"]);
            // The chroma centre for 10-bit input is 512 in 0..1023 units.
            Assert.Equal(512f/1023, (float) shader.Values["yuv_to_rgb_offset"], 5);
            Assert.False(shader.Values.ContainsKey("rgb_luma_weights"));
            // Auto must be resolved to a concrete colorimetric before this call, or it throws.
            Assert.Throws<ArgumentOutOfRangeException>(() =>
                Colorimetric.SetYuvToRgb(new RecordingShader(), YuvColorimetric.Auto, FrameBufferInputFormat.Nv12, false, false));
        }

        [Theory]
        [InlineData(1.0, 0.4400505857)]
        [InlineData(2.5, 0.4970941025)]
        [InlineData(3.8317059702, 0.0)]
        [InlineData(10.0, 0.0434727462)]
        [InlineData(-1.0, -0.4400505857)]
        public void BesselJ1(double x, double expected)
        {
            // Checked to 9 decimal places. 3.8317059702 is the first zero of J1, and J1 is odd, so
            // j1(-1) = -j1(1).
            Assert.Equal(expected, SpecialFunction.j1(x), 9);
        }

        /// <summary>
        /// Each row is a scaler, sample positions and expected weights. Catmull-Rom at 0.5:
        /// 1.5*0.125 - 2.5*0.25 + 1 = 0.5625; at 1.5: -0.5*3.375 + 2.5*2.25 - 6 + 2 = -0.0625.
        /// </summary>
        public static IEnumerable<object[]> Kernels()
        {
            // Catmull-Rom (sharpness 1), the cubic B-spline (softness 1), Lanczos 4 taps (peak 1/2,
            // the rows are normalised later), Spline16, Jinc 4 taps (peak (pi/2)^2, zero at the
            // first zero of J1(pi x)).
            yield return new object[] {new BicubicLuma(1f, false), new[] {0f, 0.5f, 1f, 1.5f}, new[] {1f, 0.5625f, 0f, -0.0625f}};
            // Cubic B-spline: 2/3 at the centre and 1/6 one pixel out.
            yield return new object[] {new SoftcubicLuma(1f), new[] {0f, 1f, 2f}, new[] {2f/3, 1f/6, 0f}};
            // Lanczos-2 at 0.5: sinc(0.5) * sinc(0.25) = 0.6366 * 0.9003 = 0.5732, halved by the
            // 1/2 peak to 0.28658.
            yield return new object[] {new LanczosLuma(ScalerTaps.Four, false), new[] {0f, 0.5f, 1f}, new[] {0.5f, 0.2865802f, 0f}};
            yield return new object[] {new SplineLuma(ScalerTaps.Four, false), new[] {0f, 0.5f, 1f, 1.5f}, new[] {1f, 0.575f, 0f, -0.075f}};
            // The second position is 3.8317059702/pi, where J1(pi x) first crosses zero.
            yield return new object[] {new JincLuma(ScalerTaps.Four, false), new[] {0f, 1.2196699f}, new[] {2.4674011f, 0f}};
        }

        [Theory]
        [MemberData(nameof(Kernels))]
        public void ScalerKernelWeights(IScaler scaler, float[] x, float[] expected)
        {
            // Every kernel in the data set is built for four taps.
            Assert.Equal(4, scaler.KernelTaps);
            for (var i = 0; i < x.Length; i++)
            {
                // Each weight is checked to 4 places, and the kernel must be even, so weights at
                // -x and x agree to 6 places.
                Assert.Equal(expected[i], scaler.GetKernel(x[i]), 4);
                Assert.Equal(scaler.GetKernel(x[i]), scaler.GetKernel(-x[i]), 6);
            }
        }

        [Fact]
        public void DitherParameters()
        {
            var ordered = new RecordingShader();
            // The maximum sample value is 2^bits - 1: 1023 at 10 bits here, 255 at 8 bits below.
            new DitherOrdered().Set(ordered, 10);
            Assert.Equal(1023f, ordered.Values["DitherMaxVal"]);

            var random = new DitherRandom();
            var shader = new RecordingShader();
            random.Set(shader, 8);
            Assert.Equal(255f, shader.Values["DitherMaxVal"]);
            Assert.Equal(1, shader.Values["DitherColoured"]);
            Assert.Equal(2f, shader.Values["DitherStrength"]);

            // The seed is the frame size plus a fraction between 0.3 and 0.7, with the same
            // fraction on both axes to 3 places.
            random.SetSeed(shader, new Size(1920, 1080));
            var seed = (Vector2) shader.Values["DitherSeed"];
            Assert.InRange(seed.X - 1920, 0.3f, 0.7f);
            Assert.Equal(seed.X - 1920, seed.Y - 1080, 3);
            // With per-frame dithering off, the seed is exactly the frame size and carries no
            // fraction.
            random.PerFrameDithering = false;
            random.SetSeed(shader, new Size(1920, 1080));
            Assert.Equal(new Vector2(1920, 1080), shader.Values["DitherSeed"]);
        }

        /// <summary>
        /// A 1920x1080 16:9 video in a 1920x1200 window, for each letter-boxing setting; and a 4:3
        /// video in a 1920x1080 window, which is pillar-boxed.
        /// </summary>
        [Theory]
        [InlineData(FillMode.ApplyLetterBoxing, 16, 9, 0, 60, 1920, 1140)]
        [InlineData(FillMode.Zoomed75PcLetterBoxing, 16, 9, -27, 45, 1947, 1155)]
        [InlineData(FillMode.Zoomed50PcLetterBoxing, 16, 9, -53, 30, 1973, 1170)]
        [InlineData(FillMode.Zoomed25PcLetterBoxing, 16, 9, -80, 15, 2000, 1185)]
        [InlineData(FillMode.ZoomedNoLetterBoxing, 16, 9, -107, 0, 2027, 1200)]
        [InlineData(FillMode.Fill, 16, 9, 0, 0, 1920, 1200)]
        [InlineData(FillMode.ApplyLetterBoxing, 0, 0, 0, 60, 1920, 1140)]
        public void TargetRectangleInA1920x1200Window(FillMode fillMode, int arX, int arY, int left, int top, int right, int bottom)
        {
            // Trace for the first row: a 16:9 frame fills the 1920 width at 1080 high, and the
            // spare 120 lines split 60 and 60. Zoomed with no letter-boxing fills the 1200 height
            // at 2133 wide, and the excess splits into -107..2027. An aspect of 0:0 gives the same
            // result as 16:9 for this frame.
            var rect = TargetRectangle(fillMode, 1920, 1080, arX, arY, new WinApi.RECT(0, 0, 1920, 1200));
            Assert.Equal(new[] {left, top, right, bottom}, new[] {rect.Left, rect.Top, rect.Right, rect.Bottom});
        }

        [Fact]
        public void NarrowerVideoIsPillarBoxed()
        {
            // The 4:3 aspect, not the 720x576 pixel ratio, sets the width: 1080 * 4/3 = 1440,
            // leaving 480 that splits into 240 on each side.
            var rect = TargetRectangle(FillMode.ApplyLetterBoxing, 720, 576, 4, 3, new WinApi.RECT(0, 0, 1920, 1080));
            Assert.Equal(new[] {240, 0, 1680, 1080}, new[] {rect.Left, rect.Top, rect.Right, rect.Bottom});
        }

        /// <summary>
        /// The target rectangle of a renderer that has its video parameters but no device.
        /// </summary>
        private static WinApi.RECT TargetRectangle(FillMode fillMode, int videoWidth, int videoHeight, int arX, int arY,
            WinApi.RECT window)
        {
            // Skipping the constructor means no device or window is created; only the fields set
            // below hold values.
            var renderer = (VideoRenderer) FormatterServices.GetUninitializedObject(typeof(VideoRenderer));
            // Keeps any finalizer from running over fields the constructor never set.
            GC.SuppressFinalize(renderer);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var type = typeof(VideoRenderer);
            type.GetField("m_VideoWidth", flags).SetValue(renderer, videoWidth);
            type.GetField("m_VideoHeight", flags).SetValue(renderer, videoHeight);
            // ArX and ArY are properties set through reflection with the non-public flags
            // included, so this works whether or not their setters are public.
            type.GetProperty("ArX", flags).SetValue(renderer, arX);
            type.GetProperty("ArY", flags).SetValue(renderer, arY);
            renderer.FillMode = fillMode;
            // Invoked by name, so an exception thrown inside GetTargetRectangle arrives wrapped in
            // a TargetInvocationException.
            return (WinApi.RECT) type.GetMethod("GetTargetRectangle", flags).Invoke(renderer, new object[] {window});
        }

        [Fact]
        public void PackedFramesAreSplitIntoPlanes()
        {
            // NV12 4x2: Y plane, then U V pairs; YV12: Y, V, U; YUY2: Y0 U Y1 V.
            AssertPlanes(Native.CopyNv12ToYuv420, new byte[] {1, 2, 3, 4, 5, 6, 7, 8, 10, 20, 11, 21}, 4, 2, 2, 1,
                new byte[] {1, 2, 3, 4, 5, 6, 7, 8}, new byte[] {10, 11}, new byte[] {20, 21});
            // YV12 stores V before U, so reversed source chroma gives the same expected planes as
            // the NV12 case.
            AssertPlanes(Native.CopyYv12ToYuv420, new byte[] {1, 2, 3, 4, 5, 6, 7, 8, 20, 21, 10, 11}, 4, 2, 2, 1,
                new byte[] {1, 2, 3, 4, 5, 6, 7, 8}, new byte[] {10, 11}, new byte[] {20, 21});
            // YUY2 is 4:2:2, so chroma is half width at full height: 2x1 for a 4x1 frame.
            AssertPlanes(Native.CopyYuy2ToYuv422, new byte[] {1, 10, 2, 20, 3, 11, 4, 21}, 4, 1, 2, 1,
                new byte[] {1, 2, 3, 4}, new byte[] {10, 11}, new byte[] {20, 21});
            // Y410: U | Y << 10 | V << 20; 10-bit values land in the top bits of 16-bit samples.
            var y410 = BitConverter.GetBytes(1u | 1023u << 10 | 512u << 20);
            // The expected Y is 1023 << 6 = 65472, U is 1 << 6 = 64 and V is 512 << 6 = 32768. The
            // planes come out in Y, U, V order even though Y410 packs U first.
            AssertPlanes(Native.CopyY410ToYuv444, y410, 1, 1, 1, 1, BitConverter.GetBytes((ushort) (1023 << 6)),
                BitConverter.GetBytes((ushort) (1 << 6)), BitConverter.GetBytes((ushort) (512 << 6)));
            // RGB24 (B, G, R) becomes full-range BT.2020: white and pure red.
            AssertPlanes(Native.CopyRgb24ToYuv444, new byte[] {255, 255, 255, 0, 0, 255}, 2, 1, 2, 1,
                new byte[] {255, 67}, new byte[] {128, 92}, new byte[] {128, 255});
        }

        /// <summary>
        /// The ICD loader is imported directly here to obtain real platform and device ids to pass
        /// in.
        /// </summary>
        [DllImport("libOpenCL.so.1")]
        private static extern int clGetPlatformIDs(uint count, IntPtr[] platforms, out uint available);

        [DllImport("libOpenCL.so.1")]
        private static extern int clGetDeviceIDs(IntPtr platform, ulong type, uint count, IntPtr[] devices, out uint available);

        /// <summary>
        /// The device information the renderer hands to scripts is read through "OpenCL.dll", which
        /// the program's config maps to the ICD loader; here it reads the installed CPU driver.
        /// </summary>
        [Fact]
        public void OpenClDeviceInfoIsReadThroughTheMappedLibrary()
        {
            var platforms = new IntPtr[1];
            var devices = new IntPtr[1];
            uint count;
            // Zero is CL_SUCCESS; only the first platform and the first device are used.
            Assert.Equal(0, clGetPlatformIDs(1, platforms, out count));
            // 0xFFFFFFFF is CL_DEVICE_TYPE_ALL, so any device type qualifies.
            Assert.Equal(0, clGetDeviceIDs(platforms[0], 0xFFFFFFFF, 1, devices, out count));
            var info = new Ixvanor.OpenCl.OpenClDeviceInfo(devices[0]);
            Assert.True(info.MaxWorkGroupSize > 0);
            Assert.True(info.MaxComputeUnits > 0);
        }

        /// <summary>
        /// Matches the native converters' parameters: the source, the frame size, then a pointer
        /// and a pitch for each of the Y, U and V planes. The Native methods bind to it as method
        /// groups.
        /// </summary>
        private delegate void Converter(IntPtr src, uint width, uint height, IntPtr dstY, uint pitchY,
            IntPtr dstU, uint pitchU, IntPtr dstV, uint pitchV);

        /// <summary>
        /// Converts into planes with a pitch of 16 bytes and compares the start of each row.
        /// </summary>
        private static void AssertPlanes(Converter convert, byte[] frame, int width, int height, int chromaWidth,
            int chromaHeight, byte[] y, byte[] u, byte[] v)
        {
            // The pitch is wider than any row in these cases (at most 4 bytes), so each plane row
            // has padding that Rows strips off before comparing.
            const int pitch = 16;
            // The luma plane gets height rows and both chroma planes get chromaHeight rows.
            var planes = new[] {new byte[pitch*height], new byte[pitch*chromaHeight], new byte[pitch*chromaHeight]};
            // Pinning keeps the garbage collector from moving the arrays while native code writes
            // through their addresses.
            var handles = new[] {GCHandle.Alloc(frame, GCHandleType.Pinned), GCHandle.Alloc(planes[0], GCHandleType.Pinned),
                GCHandle.Alloc(planes[1], GCHandleType.Pinned), GCHandle.Alloc(planes[2], GCHandleType.Pinned)};
            try
            {
                convert(handles[0].AddrOfPinnedObject(), (uint) width, (uint) height,
                    handles[1].AddrOfPinnedObject(), pitch, handles[2].AddrOfPinnedObject(), pitch,
                    handles[3].AddrOfPinnedObject(), pitch);
            }
            finally
            {
                // The handles are freed even if the converter throws.
                foreach (var handle in handles)
                    handle.Free();
            }
            // Row bytes come from the expected data: for NV12, 8 bytes / 2 rows = 4.
            Assert.Equal(y, Rows(planes[0], y.Length/height, height, pitch));
            Assert.Equal(u, Rows(planes[1], u.Length/chromaHeight, chromaHeight, pitch));
            Assert.Equal(v, Rows(planes[2], v.Length/chromaHeight, chromaHeight, pitch));
        }

        private static byte[] Rows(byte[] plane, int rowBytes, int rows, int pitch)
        {
            // Copies the first rowBytes of each pitch-wide row into one contiguous array.
            var packed = new byte[rowBytes*rows];
            for (var row = 0; row < rows; row++)
                Array.Copy(plane, row*pitch, packed, row*rowBytes, rowBytes);
            return packed;
        }

        private static void AssertVector(Vector2 expected, Vector2 actual)
        {
            // Components are compared to 4 decimal places.
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
        }

        private static void AssertVector(Vector4 expected, Vector4 actual)
        {
            Assert.Equal(expected.X, actual.X, 4);
            Assert.Equal(expected.Y, actual.Y, 4);
            Assert.Equal(expected.Z, actual.Z, 4);
            Assert.Equal(expected.W, actual.W, 4);
        }

        /// <summary>
        /// Keeps the last value set for each constant name.
        /// </summary>
        private sealed class RecordingShader : IShader
        {
            /// <summary>
            /// Named constants are keyed by their identifier, and register-index ones by "c" or "s"
            /// plus the index. A later set for the same key replaces the earlier value.
            /// </summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public byte[] ObjectByteCode
            {
                // A new empty array on each read.
                get { return new byte[0]; }
            }

            public void SetConstant<T>(string identifier, T value, bool throwOnError = true) where T : struct
            {
                Values[identifier] = value;
            }

            public void SetTextureConstant(string identifier, ITexture2D value, bool enableHwFiltering, bool throwOnError = true)
            {
                Values[identifier] = value;
            }

            public void SetTextureConstant(string identifier, ITexture3D value, bool enableHwFiltering, bool throwOnError = true)
            {
                Values[identifier] = value;
            }

            public void SetConstant<T>(int registerIndex, T value, bool throwOnError = true) where T : struct
            {
                Values["c" + registerIndex] = value;
            }

            public void SetTextureConstant(int registerIndex, ITexture2D value, bool enableHwFiltering, bool throwOnError = true)
            {
                Values["s" + registerIndex] = value;
            }

            public void SetTextureConstant(int registerIndex, ITexture3D value, bool enableHwFiltering, bool throwOnError = true)
            {
                Values["s" + registerIndex] = value;
            }

            public void Dispose()
            {
            }
        }
    }
}
