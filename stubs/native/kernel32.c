/* Stand-in for kernel32's FormatMessageW, which SharpDX calls to describe an HRESULT when it builds
 * a SharpDXException. Mono looks kernel32 up inside its own runtime, where there is no such
 * function; SharpDX.dll.config (beside this file) sends that one entry here. It finds no text, as
 * Windows does for a code no system module describes. Built as libkernel32.so. */
#include <stdint.h>

uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId,
    void *buffer, uint32_t size, void *arguments)
{
    return 0;
}
