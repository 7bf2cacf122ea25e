/* Stand-in for Windows' dxgi.dll, which SharpDX.DXGI loads: a factory with one adapter that has one
 * output, the monitor of the Direct3D 9 stand-in's adapter 0 (monitor handle 1), so the renderer
 * can match its Direct3D 9 adapter to a DXGI one. Methods nobody calls answer E_NOTIMPL. The objects
 * are static and never freed. Built as libdxgi.so. */
#include <stdint.h>
#include <string.h>

#define S_OK 0
#define E_NOTIMPL 0x80004001u
#define E_NOINTERFACE 0x80004002u
#define DXGI_ERROR_NOT_FOUND 0x887A0002u

typedef struct { void **vtable; } Object;

typedef struct
{
    uint16_t DeviceName[32];
    int32_t Left, Top, Right, Bottom;
    int32_t AttachedToDesktop;
    int32_t Rotation;
    void *Monitor;
} OutputDesc;

static uint32_t NotImplemented(void) { return E_NOTIMPL; }
static uint32_t QueryInterface(Object *self, const void *iid, void **object) { *object = NULL; return E_NOINTERFACE; }
static uint32_t AddRef(Object *self) { return 1; }
static uint32_t Release(Object *self) { return 1; }

static Object s_Output, s_Adapter, s_Factory;

static uint32_t OutputGetDesc(Object *self, OutputDesc *desc)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    memset(desc, 0, sizeof(*desc));
    for (size_t i = 0; i < sizeof(name); i++)
        desc->DeviceName[i] = (uint16_t) name[i];
    desc->AttachedToDesktop = 1;
    desc->Monitor = (void *) 1;
    return S_OK;
}

static uint32_t Enum(uint32_t index, Object *item, Object **result)
{
    *result = index == 0 ? item : NULL;
    return index == 0 ? S_OK : DXGI_ERROR_NOT_FOUND;
}

static uint32_t AdapterEnumOutputs(Object *self, uint32_t index, Object **output) { return Enum(index, &s_Output, output); }
static uint32_t FactoryEnumAdapters(Object *self, uint32_t index, Object **adapter) { return Enum(index, &s_Adapter, adapter); }

/* IUnknown (0-2), IDXGIObject (3-6), then each interface's own methods. */
static void *s_OutputVtable[19], *s_AdapterVtable[11], *s_FactoryVtable[14];

static void Fill(void **vtable, int count)
{
    vtable[0] = (void *) QueryInterface;
    vtable[1] = (void *) AddRef;
    vtable[2] = (void *) Release;
    for (int i = 3; i < count; i++)
        vtable[i] = (void *) NotImplemented;
}

__attribute__((constructor)) static void Init(void)
{
    Fill(s_OutputVtable, 19);
    s_OutputVtable[7] = (void *) OutputGetDesc;
    Fill(s_AdapterVtable, 11);
    s_AdapterVtable[7] = (void *) AdapterEnumOutputs;
    Fill(s_FactoryVtable, 14);
    s_FactoryVtable[7] = (void *) FactoryEnumAdapters;
    s_FactoryVtable[12] = (void *) FactoryEnumAdapters;
    s_Output.vtable = s_OutputVtable;
    s_Adapter.vtable = s_AdapterVtable;
    s_Factory.vtable = s_FactoryVtable;
}

uint32_t CreateDXGIFactory1(const void *iid, Object **factory)
{
    *factory = &s_Factory;
    return S_OK;
}
