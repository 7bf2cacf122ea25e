/*
 * Draws a solid-coloured rectangle on the Direct3D 11 immediate context as a four-vertex triangle
 * strip. Draw first rewrites the vertex buffer from pixel coordinates. It then adjusts the colour
 * for a linear back buffer and sets it as an effect constant. Next it binds the input layout,
 * topology and vertex buffer, and only then applies the effect pass and issues the draw. The
 * instance owns the buffer and the effect and releases them on Dispose.
 */
using System;
using System.Runtime.InteropServices;
using Ixvanor.D3D9VideoRenderer.Shader;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public partial class Quad : IQuad
    {
        FrameComposer m_FrameComposer;
        Effect11 m_QuadRenderEffect;
        SharpDX.Direct3D11.Buffer m_Quad;

        /// <summary>
        /// Built once in the static constructor and shared by every instance.
        /// </summary>
        static readonly InputElement[] m_QuadLayout;

        [StructLayout(LayoutKind.Sequential)]
        private struct Vertex
        {
            public static InputElement[] CreateLayout()
            {
                return new InputElement[]
                {
                    new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0)
                };
            }

            /// <summary>
            /// Stride of one vertex: 16 bytes for the single Vector4 position.
            /// </summary>
            public static int Size
            {
                get { return Marshal.SizeOf(typeof (Vertex)); }
            }

            public Vector4 Position;
        }

        public FrameComposer FrameComposer
        {
            get { return m_FrameComposer; }
            private set { m_FrameComposer = value; }
        }

        public Device Device
        {
            get { return FrameComposer.Device; }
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

        protected void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Quad);
            SafeDispose.Dispose(ref m_QuadRenderEffect);
        }

        public void Draw(SharpDX.Vector2 start, SharpDX.Vector2 end, Color4 color)
        {
            UpdateQuadVertices(start, end);
            color = AdjustBackBufferColor(color);
            m_QuadRenderEffect.SetConstant(m_Color, (Vector4) color);

            BindEffect(m_QuadRenderEffect, m_Quad);
            m_QuadRenderEffect.Pass.Apply(Device.ImmediateContext);
            // The four vertices make the strip's two triangles, which together cover the
            // rectangle.
            Device.ImmediateContext.Draw(4, 0);
        }

        private void UpdateQuadVertices(Vector2 posStart, Vector2 posEnd)
        {
            // When this flag is off, the buffer is left untouched and the vertices written last
            // are drawn again.
            if (m_FixQuad)
            {
                RectangleF vp = Device.ImmediateContext.Rasterizer.GetViewports()[0].Bounds;
                float screenW = vp.Width;
                float screenH = vp.Height;

                // Converts pixel positions to normalized device coordinates: divide by half the
                // viewport size, subtract 1, then flip Y so the top edge is +1. With a 1920x1080
                // viewport, (0,0) becomes (-1,1) and (960,540) becomes (0,0).
                screenW /= 2.0f;
                screenH /= 2.0f;

                posStart.X = posStart.X/screenW;
                posStart.Y = posStart.Y/screenH;
                posEnd.X = posEnd.X/screenW;
                posEnd.Y = posEnd.Y/screenH;

                posStart.X = posStart.X - 1.0f;
                posStart.Y = posStart.Y - 1.0f;
                posEnd.X = posEnd.X - 1.0f;
                posEnd.Y = posEnd.Y - 1.0f;

                posStart.Y *= -1.0f;
                posEnd.Y *= -1.0f;

                DataStream vertexStream;
                // WriteDiscard hands back fresh buffer contents, so all four vertices must be
                // written before unmapping.
                Device.ImmediateContext.MapSubresource(m_Quad, MapMode.WriteDiscard, MapFlags.None, out vertexStream);

                using (vertexStream)
                {
                    // The order start-start, start-end, end-start, end-end lets the strip's two
                    // triangles share the diagonal.
                    Vertex[] v = new Vertex[4];
                    v[0] = new Vertex {Position = new Vector4(posStart.X, posStart.Y, 0.0f, 1.0f)};
                    v[1] = new Vertex {Position = new Vector4(posStart.X, posEnd.Y, 0.0f, 1.0f)};
                    v[2] = new Vertex {Position = new Vector4(posEnd.X, posStart.Y, 0.0f, 1.0f)};
                    v[3] = new Vertex {Position = new Vector4(posEnd.X, posEnd.Y, 0.0f, 1.0f)};
                    vertexStream.WriteRange(v);
                }

                Device.ImmediateContext.UnmapSubresource(m_Quad, 0);
            }
        }

        private Color4 AdjustBackBufferColor(Color4 color)
        {
            if (!FrameComposer.IsBackBufferLinearColored)
                return color;

            // RGB channels are raised to 2.2 and alpha to 1/2.2. For example, 0.5 becomes about
            // 0.218 in a colour channel and about 0.73 in alpha.
            color.Red = (float)Math.Pow(color.Red, 2.2);
            color.Green = (float)Math.Pow(color.Green, 2.2);
            color.Blue = (float)Math.Pow(color.Blue, 2.2);
            color.Alpha = (float)Math.Pow(color.Alpha, 1 / 2.2);
            return color;
        }

        private void BindEffect(Effect11 effect, SharpDX.Direct3D11.Buffer vertexBuffer)
        {
            Device.ImmediateContext.InputAssembler.InputLayout = effect.GetInputLayout(m_QuadLayout);
            Device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            Device.ImmediateContext.InputAssembler.SetVertexBuffers(0,
                new VertexBufferBinding(vertexBuffer, Vertex.Size, 0));
        }

        static Quad()
        {
            m_QuadLayout = Vertex.CreateLayout();
        }
    }
}
