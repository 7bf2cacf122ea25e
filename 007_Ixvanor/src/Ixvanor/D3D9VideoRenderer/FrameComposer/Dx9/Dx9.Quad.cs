/*
 * Fills an axis-aligned rectangle with one flat colour on the composer's Direct3D 9 device, given
 * two corner points in viewport pixels. The constructor allocates a four-vertex dynamic buffer and
 * a matching vertex declaration. Draw first rewrites that buffer through FillRectangles. It then
 * clears texture stage 0 and both shaders so fixed-function state draws the vertex colour, and
 * emits a two-triangle strip. Device is read from the FrameComposer on each access. Dispose or the
 * finalizer releases the buffer and the declaration.
 */
using System;
using System.Runtime.InteropServices;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9
{
    public class Quad : IQuad, IDisposable
    {
        public struct LineVertex
        {
            public Vector3 Pos;
            public ColorBGRA Color;

            /// <summary>
            /// Offsets 0 and 12 follow the field order: Pos is three floats (12 bytes), then the
            /// 4-byte Color.
            /// </summary>
            public static readonly VertexElement[] VERTEX_ELEMENTS =
            {
                new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default,
                    DeclarationUsage.Position, 0),
                new VertexElement(0, 12, DeclarationType.Color, DeclarationMethod.Default,
                    DeclarationUsage.Color, 0),
                VertexElement.VertexDeclarationEnd
            };

            public static int Size
            {
                get { return Marshal.SizeOf(typeof (LineVertex)); }
            }
        }

        private VertexBuffer m_VertexBuffer;
        private VertexDeclaration m_VertexDeclaration;

        public FrameComposer FrameComposer { get; private set; }

        public Device Device
        {
            get { return FrameComposer.Device; }
        }

        public Quad(FrameComposer frameComposer)
        {
            FrameComposer = frameComposer;
            // Sized for exactly four vertices; Dynamic plus WriteOnly pairs with the Discard lock
            // taken on every fill.
            m_VertexBuffer = new VertexBuffer(Device, LineVertex.Size*4, Usage.Dynamic | Usage.WriteOnly, VertexFormat.None,
                Pool.Default);
            m_VertexDeclaration = new VertexDeclaration(Device, LineVertex.VERTEX_ELEMENTS);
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
            SafeDispose.Dispose(ref m_VertexBuffer);
            SafeDispose.Dispose(ref m_VertexDeclaration);
        }

        public void Draw(Vector2 start, Vector2 end, Color4 color)
        {
            FillRectangles(start, end, color);
            Device.SetTexture(0, null);
            Device.VertexShader = null;
            Device.PixelShader = null;
            Device.VertexDeclaration = m_VertexDeclaration;
            Device.SetStreamSource(0, m_VertexBuffer, 0, LineVertex.Size);
            Device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);
        }

        private void FillRectangles(Vector2 a, Vector2 b, Color4 c)
        {
            var viewport = Device.Viewport;
            var boundsF = viewport.Bounds;

            var w = (float) boundsF.Width;
            var h = (float) boundsF.Height;
            w /= 2.0f;
            h /= 2.0f;

            // Pixel to clip space: divide by half the viewport size, subtract 1, then flip Y.
            // Example with a 1920x1080 viewport and point (960, 270): 960/960-1 = 0, 270/540-1 =
            // -0.5, negated to 0.5.
            a.X = a.X/w;
            a.Y = a.Y/h;
            b.X = b.X/w;
            b.Y = b.Y/h;

            a.X = a.X - 1.0f;
            a.Y = a.Y - 1.0f;
            b.X = b.X - 1.0f;
            b.Y = b.Y - 1.0f;

            a.Y = a.Y*-1.0f;
            b.Y = b.Y*-1.0f;

            var c2 = (ColorBGRA) c.ToBgra();
            var data = m_VertexBuffer.Lock(0, 0, LockFlags.Discard);
            // The order (a.X,b.Y), (b.X,b.Y), (a.X,a.Y), (b.X,a.Y) lets the strip's triangles
            // 0-1-2 and 1-2-3 cover the whole rectangle for any pair of opposite corners.
            var vertices = new[]
            {
                new LineVertex {Pos = new Vector3(a.X, b.Y, 0), Color = c2},
                new LineVertex {Pos = new Vector3(b.X, b.Y, 0), Color = c2},
                new LineVertex {Pos = new Vector3(a.X, a.Y, 0), Color = c2},
                new LineVertex {Pos = new Vector3(b.X, a.Y, 0), Color = c2},
            };
            data.WriteRange(vertices);
            m_VertexBuffer.Unlock();
        }
    }
}
