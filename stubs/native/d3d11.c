/* Stand-in for Windows' d3d11.dll, which SharpDX.Direct3D11 loads: there is no Direct3D 11 device
 * here, so device creation answers DXGI_ERROR_UNSUPPORTED and the renderer goes on without one.
 * Built as libd3d11.so. */
#include <stdint.h>

#define DXGI_ERROR_UNSUPPORTED 0x887A0004u

uint32_t D3D11CreateDevice(void)
{
    return DXGI_ERROR_UNSUPPORTED;
}
