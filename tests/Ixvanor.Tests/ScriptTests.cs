/*
 * Drives the video renderer's render-script path and the script renderer's texture and scaler
 * calls on a real Direct3D 9Ex device that has no window. NewRenderer builds a VideoRenderer by
 * hand. It runs the constructor on an uninitialized object until the constructor throws, then sets
 * Device, FrameComposer and RendererInterface through reflection. Last, it publishes the script
 * renderer so that scripts reach it through Renderer.Instance. The first test goes from the main
 * form's settings to the renderer, then through a frame on the ready queue and
 * UpdateBackBufferInternal. Helpers pin managed arrays and read locked surfaces row by row, so
 * byte comparisons skip pitch padding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Ixvanor.D3D9VideoRenderer;
using Ixvanor.D3D9VideoRenderer.Ditherer;
using Ixvanor.RenderScript;
using MediaPlayerDotNet;
using SharpDX;
using SharpDX.Direct3D9;
using Xunit;
using Configuration = Ixvanor.Config.Configuration;
using Dx9FrameComposer = Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9.FrameComposer;
using ScriptRenderer = Ixvanor.D3D9VideoRenderer.Script.Renderer;
using ScriptScaler = Ixvanor.RenderScript.Scaler;

namespace Ixvanor.Tests
{
    public class ScriptTests
    {
        /// <summary>
        /// Lets every reflection lookup here find instance members whether they are public or not,
        /// such as the private fields, UpdateBackBufferInternal and the RendererInterface property.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// The render script the settings name is handed to the renderer as the player does; the
        /// renderer updates it when it sets up its passes and runs it for the frame it renders, and
        /// the script's calls reach each member the script renderer lacked. Here they stop only at
        /// what this machine does not have: a Direct3D 9 HLSL compiler and a Direct3D 11 or OpenCL
        /// device.
        /// </summary>
        [Fact]
        public void ScriptChosenInTheSettingsIsUpdatedThenRunForEachFrameAndReachesTheRenderer()
        {
            Ui.Run(form =>
            {
                var ui = new TestScriptUi();
                // The test UI must be in the form's script list before ActivateScripts runs, so
                // that the Guid set next can be matched to it.
                Ui.Field<List<IRenderScriptUi>>(form, "m_RenderScripts").Add(ui);
                Ui.Field<Configuration>(form, "m_Config").VideoRendererSettings.RenderScript.Guid = ui.Descriptor.Guid;
                // Runs only after both the list entry and the settings Guid are in place;
                // m_ActiveRenderScript is read from the form afterwards.
                typeof (MainForm).GetMethod("ActivateScripts", Flags).Invoke(form, null);

                var renderer = NewRenderer();
                renderer.Ditherer = new DitherNone();
                renderer.RenderScript = Ui.Field<IRenderScript>(form, "m_ActiveRenderScript");
                // Gives the script its Update call; the assertion below expects it to come before
                // Execute.
                Call(renderer, "UpdateRenderScript");
                // This 8x4 target is the frame the script must see as OutputRenderTarget.
                var frame = new RenderTarget(renderer, 8, 4);
                // A frame on the ready queue gives UpdateBackBufferInternal something to render.
                Ui.Field<Stack<RenderQueueItem>>(renderer, "m_ReadyQueue").Push(new RenderQueueItem(frame));
                // The render lock object is taken from the renderer's own field and held for the
                // call. The first argument is a long, so it selects the overload; 40000 is the
                // time stamp the script reads back.
                lock (Ui.Field<object>(renderer, "m_RenderLock"))
                    Call(renderer, "UpdateBackBufferInternal", 40000L, null, null);

                var script = ui.Script;
                // One Update, then exactly one Execute for the one frame.
                Assert.Equal(new[] {"Update", "Execute"}, script.Calls);
                Assert.Same(frame, script.Output);
                Assert.Equal(40000L, script.TimeStamp);
                Assert.False(renderer.RenderScriptError);
                // One entry for each Run call in TestScript.Execute: 8 texture updates, 2 merges,
                // 4 conversions, 5 compile or buffer calls.
                Assert.Equal(19, script.Results.Count);
                Assert.All(script.Results.Where(r => r.Key.StartsWith("Update") || r.Key.StartsWith("Merge")),
                    r => Assert.Null(r.Value));
                // The Direct3D 9 compile fails with the library's exception and not
                // NotSupportedException.
                Assert.IsType<SharpDXException>(script.Results["CompileShaderFromString"]);
                // These four need a Direct3D 11 or OpenCL device, so each reports that it is not
                // supported.
                foreach (var name in new[] {"CompileShader11FromString", "CompileClKernelFromString", "CreateStructuredBuffer", "CreateConstantBuffer"})
                    Assert.IsType<NotSupportedException>(script.Results[name]);
                // The planes are merged, then converted by the (placeholder) conversion shader.
                Assert.All(script.Results.Where(r => r.Key.StartsWith("Convert")), r => Assert.Null(r.Value));
            });
        }

        /// <summary>
        /// Each row is a format and the plane and volume arrays Fill makes for it. Unorm16
        /// multiplies by 257, so 1 becomes 257 and 255 would become 65535.
        /// </summary>
        public static IEnumerable<object[]> TextureArrays()
        {
            yield return new object[] {TextureFormat.Unorm8, Fill<byte>(i => (byte) i)};
            yield return new object[] {TextureFormat.Unorm16, Fill<ushort>(i => (ushort) (i*257))};
            yield return new object[] {TextureFormat.Float32, Fill<float>(i => i*0.5f)};
            yield return new object[] {TextureFormat.Float16, Fill<Half>(i => new Half(i*0.25f))};
        }

        /// <summary>
        /// A 3x2 texture and a 3x2x2 volume of four-channel texels: the 2D array is [row, texel
        /// channels], the 3D array [slice, row, texel channels]; each row lands at the surface's
        /// pitch. An array of another shape is refused.
        /// </summary>
        [Theory]
        [MemberData(nameof(TextureArrays))]
        public void TextureUpdatesWriteTheArraysRowByRow(TextureFormat format, Array[] arrays)
        {
            // The script renderer is taken from the RendererInterface backing field and used
            // through IRenderer, the interface scripts see.
            var renderer = (IRenderer) Ui.Field<ScriptRenderer>(NewRenderer(), "<RendererInterface>k__BackingField");
            // The sizes match Fill: 2 rows of 3 texels with 4 channels each, that is 12 values per
            // row, and 2 slices for the volume.
            var texture = renderer.CreateTexture(3, 2, format);
            var volume = renderer.CreateTexture3D(3, 2, 2, format);
            Update(renderer, "UpdateTexture", texture, arrays[0]);
            Update(renderer, "UpdateTexture3D", volume, arrays[1]);

            // Half the plane's bytes is one row. For example, Unorm8 gives 24 bytes and 12 per
            // row, and Float32 gives 96 bytes and 48 per row.
            var rowBytes = Bytes(arrays[0]).Length/2;
            var rect = ((ITextureEx) texture).Surface.LockRectangle(LockFlags.None);
            // A 2D surface has no slices, so the slice pitch is 0 and the slice count is 1; Read
            // drops any padding between rowBytes and the pitch.
            Assert.Equal(Bytes(arrays[0]), Read(rect.DataPointer, rect.Pitch, 0, 1, 2, rowBytes));
            var box = ((ITexture3DEx) volume).Volume.LockBox(LockFlags.None);
            Assert.Equal(Bytes(arrays[1]), Read(box.DataPointer, box.RowPitch, box.SlicePitch, 2, 2, rowBytes));

            // The element type is kept so the same overload is chosen, but the 3x8 shape is not
            // the 2x12 a 3x2 texture takes.
            var wrongShape = Array.CreateInstance(arrays[0].GetType().GetElementType(), 3, 2*4);
            var error = Record.Exception(() => Update(renderer, "UpdateTexture", texture, wrongShape));
            // Update calls through reflection, so the renderer's exception arrives wrapped and is
            // checked as InnerException.
            Assert.IsType<ArgumentException>(error.InnerException);
        }

        /// <summary>
        /// The script renderer's scalers run the renderer's luma passes on one texture: the
        /// horizontal pass reads the script's source, the vertical pass the horizontal pass's result
        /// (and, with anti-ringing, the source too); the point scaler reads the result.
        /// </summary>
        [Fact]
        public void ScriptScalersReadTheScriptTextures()
        {
            var device = NewDevice();
            var none = IntPtr.Zero;
            var source = new Texture(device, 8, 4, 1, Usage.Dynamic, Format.A8R8G8B8, Pool.Default, ref none);
            // The shared-handle argument is passed by ref, so it is set back to zero before each
            // texture is created.
            none = IntPtr.Zero;
            var scaled = new Texture(device, 16, 4, 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default, ref none);
            none = IntPtr.Zero;
            // A 64x1 four-float texture serves as the scaler's weight table.
            var weights = new Texture(device, 64, 1, 1, Usage.Dynamic, Format.A32B32G32R32F, Pool.Default, ref none);
            var settings = new ShaderSettings {Tex = source, ScaledTex = scaled, TexWeights = new[] {weights}};

            // Four taps, with the second argument set to true; the summary calls this
            // anti-ringing, which is why the final pass below also binds the source.
            var lanczos = new ScriptScaler.Lanczos(ScalerTaps.Four, true);
            var pass = new RecordingShader();
            lanczos.ApplyScalingPassShaderSettings(pass.Shader, settings, source);
            Assert.Same(source, pass.Values["s_Texture"]);
            // The texel size is 1/width and 1/height of the 8x4 source, which is (0.125, 0.25).
            Assert.Equal(new Vector2(1f/8, 1f/4), pass.Values["g_texelSize"]);
            Assert.Same(weights, pass.Values["texWeights1"]);

            var final = new RecordingShader();
            lanczos.ApplyFinalPassShaderSettings(final.Shader, settings);
            Assert.Same(scaled, final.Values["s_ScaledY"]);
            // Now it is taken from the 16x4 scaled texture: (0.0625, 0.25).
            Assert.Equal(new Vector2(1f/16, 1f/4), final.Values["g_scaledluma_texelSize"]);
            Assert.Same(source, final.Values["s_PrimaryY"]);
            Assert.Same(weights, final.Values["luma_texWeights1"]);

            var point = new RecordingShader();
            new ScriptScaler.HwPoint().ApplyFinalPassShaderSettings(point.Shader, settings);
            // The point scaler binds the scaled texture as the primary input and nothing else is
            // checked.
            Assert.Same(scaled, point.Values["s_PrimaryY"]);
        }

        private static DeviceEx NewDevice()
        {
            // Adapter 0, a zero window handle and a 16x16 back buffer; every call makes a new
            // Direct3DEx and device.
            return new DeviceEx(new Direct3DEx(), 0, DeviceType.Hardware, IntPtr.Zero, CreateFlags.HardwareVertexProcessing,
                new PresentParameters(16, 16));
        }

        /// <summary>
        /// The renderer as far as this machine lets it be made: its constructor sets up the
        /// renderer's own state and stops at the window check; then, as VerifyWindowHandles would,
        /// it gets a device (the plain stand-in), a composer (one with no swap chain) and its script
        /// renderer, which is published to scripts.
        /// </summary>
        private static VideoRenderer NewRenderer()
        {
            // The object exists before any constructor runs. Invoking the constructor on it keeps
            // every field the constructor set before it threw.
            var renderer = (VideoRenderer) FormatterServices.GetUninitializedObject(typeof (VideoRenderer));
            // Keeps the finalizer from running on a half-built renderer.
            GC.SuppressFinalize(renderer);
            // The null window handles are passed in the argument list; Record.Exception catches
            // the TargetInvocationException that reflection raises.
            var error = Record.Exception(() => typeof (VideoRenderer).GetConstructors()[0].Invoke(renderer,
                new object[] {null, null, FrameComposerType.Direct3D9Ex, 0, false, false, false}));
            // Either exception type counts as reaching the window check.
            Assert.True(error.InnerException is ArgumentException || error.InnerException is NotSupportedException);

            typeof (VideoRenderer).GetProperty("Device").SetValue(renderer, NewDevice());
            // No constructor runs for the composer, so it has no swap chain.
            var composer = FormatterServices.GetUninitializedObject(typeof (Dx9FrameComposer));
            GC.SuppressFinalize(composer);
            typeof (VideoRenderer).GetProperty("FrameComposer").SetValue(renderer, composer);
            var scriptRenderer = new ScriptRenderer(renderer, null);
            typeof (VideoRenderer).GetProperty("RendererInterface", Flags).SetValue(renderer, scriptRenderer);
            // After this, Renderer.Instance in TestScript.Execute returns this script renderer.
            Ixvanor.RenderScript.Renderer.SetRenderer(scriptRenderer);
            return renderer;
        }

        private static void Call(object target, string method, params object[] args)
        {
            // By its parameters' count and first type (UpdateBackBufferInternal has overloads).
            target.GetType().GetMethods(Flags).Single(m => m.Name == method && m.GetParameters().Length == args.Length &&
                (args.Length == 0 || m.GetParameters()[0].ParameterType == args[0].GetType())).Invoke(target, args);
        }

        private static void Update(IRenderer renderer, string method, object texture, Array data)
        {
            // Any other method name is taken to be the 3D update. GetMethod with exact types picks
            // the overload for the array, for example ISourceTexture with ushort[,].
            var textureType = method == "UpdateTexture" ? typeof (ISourceTexture) : typeof (ISourceTexture3D);
            typeof (IRenderer).GetMethod(method, new[] {textureType, data.GetType()}).Invoke(renderer, new[] {texture, data});
        }

        /// <summary>
        /// A 2x(3*4) and a 2x2x(3*4) array counting up from 1.
        /// </summary>
        private static Array[] Fill<T>(Func<int, T> value)
        {
            // The counter runs on, so the plane holds 1..24 and the volume 25..72. No two values
            // are equal, and a misplaced row shows.
            var plane = new T[2, 3*4];
            var volume = new T[2, 2, 3*4];
            var i = 0;
            for (var y = 0; y < 2; y++)
            for (var x = 0; x < 3*4; x++)
                plane[y, x] = value(++i);
            for (var z = 0; z < 2; z++)
            for (var y = 0; y < 2; y++)
            for (var x = 0; x < 3*4; x++)
                volume[z, y, x] = value(++i);
            return new Array[] {plane, volume};
        }

        private static byte[] Bytes(Array data)
        {
            // Array length times element size, for example 24 bytes for a byte plane and 48 for a
            // Half plane.
            var bytes = new byte[data.Length*Marshal.SizeOf(data.GetType().GetElementType())];
            // Pinning keeps the array in place while its row-major memory is copied; the handle is
            // freed even if the copy fails.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        private static byte[] Read(IntPtr data, int pitch, int slicePitch, int slices, int rows, int rowBytes)
        {
            var bytes = new byte[slices*rows*rowBytes];
            for (var z = 0; z < slices; z++)
            for (var y = 0; y < rows; y++)
                Marshal.Copy(data + z*slicePitch + y*pitch, bytes, (z*rows + y)*rowBytes, rowBytes);
            return bytes;
        }

        /// <summary>
        /// A Direct3D 9 shader that keeps the last value set for each constant name.
        /// </summary>
        private sealed class RecordingShader : RealProxy
        {
            /// <summary>
            /// Keyed by constant name; a later set for the same name replaces the value.
            /// </summary>
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public RecordingShader() : base(typeof (IShaderEx))
            {
            }

            public IShaderEx Shader
            {
                // Every member call on this proxy goes to Invoke.
                get { return (IShaderEx) GetTransparentProxy(); }
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage) msg;
                // Each call is treated as a setter: the first argument as the name and the second
                // as the value.
                Values[call.GetArg(0).ToString()] = call.GetArg(1);
                // Returns null and no out arguments, so the caller's call completes.
                return new ReturnMessage(null, null, 0, call.LogicalCallContext, call);
            }
        }

        private sealed class TestScriptUi : IRenderScriptUi
        {
            public readonly TestScript Script = new TestScript();

            public int Version
            {
                // A fixed version; the test does not depend on it.
                get { return 1; }
            }

            public ExtensionUiDescriptor Descriptor
            {
                // The Guid is rebuilt on each read but is always the same value, so the settings
                // match the form's entry.
                get { return new ExtensionUiDescriptor {Guid = new Guid("0c4a2d57-38e1-4f0b-a6b4-1d3f5e7a9b21")}; }
            }

            public void Initialize()
            {
            }

            public void Destroy()
            {
            }

            public bool HasConfigDialog()
            {
                return false;
            }

            public bool ShowConfigDialog(IWin32Window owner)
            {
                return false;
            }

            public IRenderScript CreateScript()
            {
                // Always returns the same instance, so the test can inspect the script the form
                // activated.
                return Script;
            }
        }

        /// <summary>
        /// Takes the renderer's frame as it is, and calls each member the script renderer lacked,
        /// keeping what each threw (null when it ran).
        /// </summary>
        private sealed class TestScript : IRenderScript
        {
            public readonly List<string> Calls = new List<string>();
            public readonly Dictionary<string, Exception> Results = new Dictionary<string, Exception>();
            public ITargetTexture Output;
            public long TimeStamp;

            public ScriptInterfaceDescriptor Descriptor
            {
                // Prescale is false, so the script takes the renderer's frame at its own size.
                get { return new ScriptInterfaceDescriptor {Prescale = false}; }
            }

            public void Update()
            {
                Calls.Add("Update");
            }

            public bool Execute()
            {
                Calls.Add("Execute");
                var r = Ixvanor.RenderScript.Renderer.Instance;
                // The output target and time stamp are read back from the renderer, so the test
                // can compare them with the frame and 40000.
                Output = r.OutputRenderTarget;
                TimeStamp = r.FrameTimeStampMicrosec;

                // The chroma texture is half the luma size in each dimension, as 4:2:0 planes
                // would be.
                var y = r.CreateTexture(8, 4, TextureFormat.Unorm8);
                var uv = r.CreateTexture(4, 2, TextureFormat.Unorm8);
                var target = r.CreateRenderTarget(8, 4);
                // A 4x32 array holds 4 rows of 8 texels with 4 channels each, which fits the 8x4
                // texture.
                Run("UpdateTexture byte", () => r.UpdateTexture(y, new byte[4, 8*4]));
                Run("UpdateTexture ushort", () => r.UpdateTexture(r.CreateTexture(1, 1, TextureFormat.Unorm16), new ushort[1, 4]));
                Run("UpdateTexture float", () => r.UpdateTexture(r.CreateTexture(1, 1, TextureFormat.Float32), new float[1, 4]));
                // No format is given here; the test relies on the default taking Half data.
                Run("UpdateTexture Half", () => r.UpdateTexture(r.CreateTexture(1, 1), new Half[1, 4]));
                Run("UpdateTexture3D byte", () => r.UpdateTexture3D(r.CreateTexture3D(1, 1, 2, TextureFormat.Unorm8), new byte[2, 1, 4]));
                Run("UpdateTexture3D ushort", () => r.UpdateTexture3D(r.CreateTexture3D(1, 1, 2, TextureFormat.Unorm16), new ushort[2, 1, 4]));
                Run("UpdateTexture3D float", () => r.UpdateTexture3D(r.CreateTexture3D(1, 1, 2, TextureFormat.Float32), new float[2, 1, 4]));
                Run("UpdateTexture3D Half", () => r.UpdateTexture3D(r.CreateTexture3D(1, 1, 2), new Half[2, 1, 4]));
                // Merges into the frame's own output target; the next call merges into a separate
                // target.
                Run("Merge Y UV", () => r.Merge(r.OutputRenderTarget, y, uv));
                Run("Merge R G B", () => r.Merge(target, y, uv, y));
                Run("ConvertToRgb Y UV", () => r.ConvertToRgb(target, y, uv, YuvColorimetric.ItuBt709, false, true));
                Run("ConvertToRgb Y U V", () => r.ConvertToRgb(target, y, uv, uv, YuvColorimetric.ItuBt709, false, true));
                Run("ConvertToYuv R GB", () => r.ConvertToYuv(target, y, uv, YuvColorimetric.ItuBt709, false));
                Run("ConvertToYuv R G B", () => r.ConvertToYuv(target, y, uv, uv, YuvColorimetric.ItuBt709, false));
                Run("CompileShaderFromString", () => r.CompileShaderFromString("float4 main() : COLOR { return 0; }", "main", "ps_3_0"));
                Run("CompileShader11FromString", () => r.CompileShader11FromString("float4 main() : SV_Target { return 0; }", "main", "ps_5_0"));
                Run("CompileClKernelFromString", () => r.CompileClKernelFromString("__kernel void main() { }", "main"));
                Run("CreateStructuredBuffer", () => r.CreateStructuredBuffer(new[] {1f, 2f}));
                Run("CreateConstantBuffer", () => r.CreateConstantBuffer(new Vector4(1, 2, 3, 4)));
                return true;
            }

            private void Run(string name, Action call)
            {
                // Record.Exception gives null when the call returns, so a null entry means that
                // member ran.
                Results[name] = Record.Exception(call);
            }
        }
    }
}
