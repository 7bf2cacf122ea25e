using System;
using Ixvanor.OpenCl;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.Script
{
    /// <summary>
    /// The IRenderer members the script renderer does not have yet (issue "Render scripts: the
    /// script renderer serves all of IRenderer"). They are declared so the renderer builds; each
    /// throws until it is written.
    /// </summary>
    public partial class Renderer
    {
        public IShader CompileShaderFromString(string shaderCode, string entryPoint, string profile, string macroDefinitions = null)
        {
            throw new NotImplementedException();
        }

        public IShader11 CompileShader11FromString(string shaderCode, string entryPoint, string profile, string macroDefinitions = null)
        {
            throw new NotImplementedException();
        }

        public IKernel CompileClKernelFromString(string kernelCode, string entryPoint, string options = null)
        {
            throw new NotImplementedException();
        }

        public IDisposable CreateStructuredBuffer<T>(T[] data) where T : struct
        {
            throw new NotImplementedException();
        }

        public IDisposable CreateConstantBuffer<T>(T data) where T : struct
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture(ISourceTexture texture, byte[,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture(ISourceTexture texture, ushort[,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture(ISourceTexture texture, float[,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture(ISourceTexture texture, Half[,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture3D(ISourceTexture3D texture, byte[,,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture3D(ISourceTexture3D texture, ushort[,,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture3D(ISourceTexture3D texture, float[,,] data)
        {
            throw new NotImplementedException();
        }

        public void UpdateTexture3D(ISourceTexture3D texture, Half[,,] data)
        {
            throw new NotImplementedException();
        }

        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv,
            YuvColorimetric yuvColorimetric, bool toRgbLimited, bool limitChroma)
        {
            throw new NotImplementedException();
        }

        public void ConvertToRgb(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texU, ITexture2D texV,
            YuvColorimetric yuvColorimetric, bool toRgbLimited, bool limitChroma)
        {
            throw new NotImplementedException();
        }

        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texGb,
            YuvColorimetric yuvColorimetric, bool fromRgbLimited)
        {
            throw new NotImplementedException();
        }

        public void ConvertToYuv(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB,
            YuvColorimetric yuvColorimetric, bool fromRgbLimited)
        {
            throw new NotImplementedException();
        }

        public void Merge(ITargetTexture renderTarget, ITexture2D texY, ITexture2D texUv)
        {
            throw new NotImplementedException();
        }

        public void Merge(ITargetTexture renderTarget, ITexture2D texR, ITexture2D texG, ITexture2D texB)
        {
            throw new NotImplementedException();
        }
    }
}
