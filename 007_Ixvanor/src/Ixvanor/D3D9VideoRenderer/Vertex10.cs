/*
 * Direct3D 11 input layout for a vertex holding a four-float position and a two-float texture
 * coordinate.
 */
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Ixvanor.D3D9VideoRenderer
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Vertex10
    {
        public Vector4 Pos;
        public Vector2 TexPos;

        public static InputElement[] GetInputElements()
        {
            // TEXCOORD sits at byte 16 because Pos is four 4-byte floats, which gives a 24-byte
            // Size; each call returns a new array, and both elements read from slot 0.
            return new[]
            {
                new InputElement("POSITION", 0, Format.R32G32B32A32_Float, 0, 0), 
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 16, 0)
            };
        }

        public static int Size { get { return Marshal.SizeOf(typeof(Vertex10)); } }
    }
}
