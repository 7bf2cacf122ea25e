/*
 * Draws a solid-colored, axis-aligned rectangle given two pixel corners, using a pass-through
 * effect on the device's immediate context. The constructor loads the effect and creates a dynamic
 * four-vertex buffer. Each Draw call rewrites the vertices, converting pixels to clip space
 * against the first viewport. It then gamma-adjusts the color if the back buffer is linear, sets
 * the color constant, binds the layout, topology and buffer, and draws a four-vertex triangle
 * strip. The order is fixed: the vertices are written and the state is bound before Draw is
 * issued.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.Utilities;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class Quad : IQuad
    {
        private const string PASSTHROUGH_EFFECT_FILENAME = "Resources.Shaders.Objects.pass.fxo11";

        private Effect11 m_Effect;
        /// <summary>
        /// The input element description is shared by all instances and must match LineVertex's
        /// layout.
        /// </summary>
        private static readonly InputElement[] s_InputElements = LineVertex.GetInputElements();
        private Buffer m_VertexBuffer;

        public FrameComposer FrameComposer { get; private set; }
        public Device Device
        {
            get { return FrameComposer.Device; }
        }

        public Quad(FrameComposer frameComposer)
        {
            FrameComposer = frameComposer;
            m_Effect = new Effect11(Device, PASSTHROUGH_EFFECT_FILENAME);
            // The initial vertices cover all of clip space. Dynamic usage with CPU write access is
            // what allows UpdateVertices to map the buffer with WriteDiscard.
            m_VertexBuffer = Buffer.Create(Device, BindFlags.VertexBuffer, new[]
                {
                    new LineVertex {Pos = new Vector4(-1.0f, -1.0f, 0.0f, 1.0f)},
                    new LineVertex {Pos = new Vector4(-1.0f,  1.0f, 0.0f, 1.0f)},
                    new LineVertex {Pos = new Vector4( 1.0f, -1.0f, 0.0f, 1.0f)},
                    new LineVertex {Pos = new Vector4( 1.0f,  1.0f, 0.0f, 1.0f)}
                }, 0, ResourceUsage.Dynamic, CpuAccessFlags.Write, ResourceOptionFlags.None, LineVertex.Size);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Quad()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the buffer and the effect through SafeDispose; this path also runs from the
        /// finalizer.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_VertexBuffer);
            SafeDispose.Dispose(ref m_Effect);
        }

        public void Draw(Vector2 start, Vector2 end, Color4 color)
        {
            UpdateVertices(start, end);

            // Gamma is adjusted before the color is uploaded, so the shader receives the corrected
            // value.
            color = CorrectGamma(color);
            m_Effect.SetConstant("Color", (Vector4) color);
            SetVertexBuffer(m_Effect, m_VertexBuffer);
            m_Effect.Pass.Apply(Device.ImmediateContext);
            // Four vertices in a triangle strip make two triangles that fill the rectangle.
            Device.ImmediateContext.Draw(4, 0);
        }

        private void UpdateVertices(Vector2 start, Vector2 end)
        {
            // start and end are pixel coordinates measured against the first viewport's width and
            // height; the viewport's origin offset is not applied.
            var bounds = Device.ImmediateContext.Rasterizer.GetViewports<ViewportF>()[0].Bounds;
            float w = bounds.Width;
            float h = bounds.Height;

            // Dividing by half the size and then subtracting 1 maps 0..width to -1..1. Example,
            // with an 800x600 viewport: start (200, 150) becomes (0.5, 0.5), then (-0.5, -0.5),
            // then Y is flipped to (-0.5, 0.5).
            w /= 2.0f;
            h /= 2.0f;

            start.X = start.X/w;
            start.Y = start.Y/h;
            end.X = end.X/w;
            end.Y = end.Y/h;

            start.X = start.X - 1.0f;
            start.Y = start.Y - 1.0f;
            end.X = end.X - 1.0f;
            end.Y = end.Y - 1.0f;

            // Pixel Y grows downward and clip-space Y grows upward, hence the flip.
            start.Y = start.Y*-1;
            end.Y = end.Y*-1;

            DataStream stream;
            // WriteDiscard drops the old contents, so all four vertices are written again below.
            Device.ImmediateContext.MapSubresource(
                m_VertexBuffer, MapMode.WriteDiscard, MapFlags.None, out stream);

            // The vertex order matches the initial buffer, so the strip still forms two triangles
            // that cover the rectangle.
            stream.WriteRange(new[]
                    {
                        new LineVertex {Pos = new Vector4(start.X, start.Y, 0.0f, 1.0f)},
                        new LineVertex {Pos = new Vector4(start.X,   end.Y, 0.0f, 1.0f)},
                        new LineVertex {Pos = new Vector4(end.X,   start.Y, 0.0f, 1.0f)},
                        new LineVertex {Pos = new Vector4(end.X,     end.Y, 0.0f, 1.0f)}
                    });

            // The buffer must be unmapped before Draw uses it.
            Device.ImmediateContext.UnmapSubresource(m_VertexBuffer, 0);
        }

        /// <summary>
        /// With a linear back buffer, RGB is raised to the power 2.2 and alpha to 1/2.2. Example:
        /// 0.5 becomes about 0.218 for a color channel and about 0.730 for alpha. Otherwise the
        /// color passes through unchanged.
        /// </summary>
        private Color4 CorrectGamma(Color4 color)
        {
            if (!FrameComposer.IsBackBufferLinearColored)
            {
                return color;
            }

            color.Red = (float) Math.Pow(color.Red, 2.2);
            color.Green = (float) Math.Pow(color.Green, 2.2);
            color.Blue = (float) Math.Pow(color.Blue, 2.2);
            color.Alpha = (float) Math.Pow(color.Alpha, 1.0/2.2);

            return color;
        }

        private void SetVertexBuffer(Effect11 effect, Buffer vertexBuffer)
        {
            // The layout is fetched from the effect on every draw, using the shared element
            // description.
            Device.ImmediateContext.InputAssembler.InputLayout =
                effect.GetInputLayout(s_InputElements);
            Device.ImmediateContext.InputAssembler.PrimitiveTopology =
                PrimitiveTopology.TriangleStrip;
            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new VertexBufferBinding(vertexBuffer, LineVertex.Size, 0));
        }

        /// <summary>
        /// Holds only a float4 position, so Size is 16 bytes and the stride matches the single
        /// POSITION element at offset 0.
        /// </summary>
        private struct LineVertex
        {
            public Vector4 Pos;

            public static InputElement[] GetInputElements()
            {
                return new[]
                {
                    new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0)
                };
            }

            public static int Size
            {
                get { return Marshal.SizeOf(typeof (LineVertex)); }
            }
        }
    }
}
