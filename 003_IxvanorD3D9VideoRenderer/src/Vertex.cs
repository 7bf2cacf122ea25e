/*
 * Vertex layouts holding a position and a texture coordinate for Direct3D 9, 10 and 11. Each
 * layout comes with its declaration, and its offsets must match the field order.
 */
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D9;
using SharpDX.Direct3D10;

namespace Ixvanor.D3D9VideoRenderer
{
    public struct Vertex
    {
        public Vector3 Pos;
        public Vector2 TexPos;

        /// <summary>
        /// Structs default to sequential layout, so this is 12 bytes of Vector3 plus 8 of Vector2,
        /// giving 20.
        /// </summary>
        public static int Size
        {
            get { return Marshal.SizeOf(typeof (Vertex)); }
        }

        /// <summary>
        /// The texture coordinate sits at offset 12 because it follows the 12-byte Vector3.
        /// VertexDeclarationEnd terminates the list that Direct3D 9 reads.
        /// </summary>
        public static readonly VertexElement[] VERTEX_ELEMENTS = new[]
        {
            new VertexElement(0, 0, DeclarationType.Float3,
                DeclarationMethod.Default, DeclarationUsage.Position, 0),
            new VertexElement(0, 12, DeclarationType.Float2,
                DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
            VertexElement.VertexDeclarationEnd
        };
    }

    /// <summary>
    /// Position is a Vector4 here, so TEXCOORD starts at byte 16 and Size is 24.
    /// </summary>
    public struct Vertex10
    {
        public Vector4 Pos;
        public Vector2 TexPos;

        /// <summary>
        /// Builds a new array on each call. The offsets 0 and 16 must stay in step with the Pos and
        /// TexPos fields.
        /// </summary>
        public static InputElement[] GetInputElements()
        {
            return new[]
            {
                new InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                new InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, 16, 0)
            };
        }

        public static int Size
        {
            get { return Marshal.SizeOf(typeof (Vertex10)); }
        }
    }

    /// <summary>
    /// Same 24-byte layout as Vertex10, but it declares Direct3D 11 input elements.
    /// </summary>
    public struct Vertex11
    {
        public Vector4 Pos;
        public Vector2 TexPos;

        public static SharpDX.Direct3D11.InputElement[] GetInputElements()
        {
            return new[]
            {
                new SharpDX.Direct3D11.InputElement("POSITION", 0, SharpDX.DXGI.Format.R32G32B32A32_Float, 0, 0),
                new SharpDX.Direct3D11.InputElement("TEXCOORD", 0, SharpDX.DXGI.Format.R32G32_Float, 16, 0)
            };
        }

        public static int Size
        {
            get { return Marshal.SizeOf(typeof (Vertex11)); }
        }
    }
}
