/*
 * Vertex layout for Direct3D 9 drawing: a position and a texture coordinate laid out in field
 * order, with a matching declaration table built once in the static constructor.
 */
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex
    {
        public Vector3 Pos;
        public Vector2 TexPos;
        public static readonly VertexElement[] VERTEX_ELEMENTS;
        public static int Size { get { return Marshal.SizeOf(typeof(Vertex)); } }

        static Vertex()
        {
            // Offsets must match the field layout: Pos is three 4-byte floats, so TexPos starts at
            // byte 12 and Size is 20; VertexDeclarationEnd terminates the table.
            VERTEX_ELEMENTS = new[]
            {
                new VertexElement(0, 0, DeclarationType.Float3, DeclarationMethod.Default, DeclarationUsage.Position, 0),
                new VertexElement(0, 12, DeclarationType.Float2, DeclarationMethod.Default, DeclarationUsage.TextureCoordinate, 0),
                VertexElement.VertexDeclarationEnd
            };
        }
    }
}
