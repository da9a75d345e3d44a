/*
 * Stand-in for ole32.dll's CoCreateInstance, the call Mono makes to create a COM class (new on a
 * ComImport class, or Activator.CreateInstance of Type.GetTypeFromCLSID). Built as libole32.so and
 * found on LD_LIBRARY_PATH. It hands the CLSID, as "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX", to
 * StandIn.Server.Create(string) in the managed assembly named by STANDIN_DLL, through the embedding
 * API of the mono process that loaded it, and queries the IUnknown it returns for the requested
 * interface. A CLSID the stand-ins do not serve fails with REGDB_E_CLASSNOTREG.
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct { unsigned int d1; unsigned short d2, d3; unsigned char d4[8]; } GUID;
typedef void MonoDomain;
typedef void MonoAssembly;
typedef void MonoImage;
typedef void MonoClass;
typedef void MonoMethod;
typedef void MonoObject;
typedef void MonoString;

extern MonoDomain* mono_domain_get(void);
extern MonoAssembly* mono_domain_assembly_open(MonoDomain*, const char*);
extern MonoImage* mono_assembly_get_image(MonoAssembly*);
extern MonoClass* mono_class_from_name(MonoImage*, const char*, const char*);
extern MonoMethod* mono_class_get_method_from_name(MonoClass*, const char*, int);
extern MonoObject* mono_runtime_invoke(MonoMethod*, void*, void**, MonoObject**);
extern MonoString* mono_string_new(MonoDomain*, const char*);
extern void* mono_object_unbox(MonoObject*);

#define REGDB_E_CLASSNOTREG ((int)0x80040154)

typedef struct IUnknownVtbl {
    int (*QueryInterface)(void* self, const GUID* iid, void** out);
    unsigned (*AddRef)(void* self);
    unsigned (*Release)(void* self);
} IUnknownVtbl;

static MonoMethod* create_method(MonoDomain* domain)
{
    const char* path = getenv("STANDIN_DLL");
    if (!path || !*path)
        return NULL;
    MonoAssembly* assembly = mono_domain_assembly_open(domain, path);
    if (!assembly)
        return NULL;
    MonoClass* server = mono_class_from_name(mono_assembly_get_image(assembly), "StandIn", "Server");
    return server ? mono_class_get_method_from_name(server, "Create", 1) : NULL;
}

int CoCreateInstance(const GUID* clsid, void* outer, unsigned int context, const GUID* iid, void** out)
{
    char text[40];
    snprintf(text, sizeof text, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", clsid->d1, clsid->d2, clsid->d3,
             clsid->d4[0], clsid->d4[1], clsid->d4[2], clsid->d4[3], clsid->d4[4], clsid->d4[5], clsid->d4[6], clsid->d4[7]);
    *out = NULL;

    /* The caller is a managed thread: the stand-in is created in its own application domain. */
    MonoDomain* domain = mono_domain_get();
    MonoMethod* create = create_method(domain);
    if (!create)
        return REGDB_E_CLASSNOTREG;
    void* args[1] = { mono_string_new(domain, text) };
    MonoObject* exception = NULL;
    MonoObject* result = mono_runtime_invoke(create, NULL, args, &exception);
    if (exception || !result)
        return REGDB_E_CLASSNOTREG;
    void* unknown = *(void**)mono_object_unbox(result);
    if (!unknown)
        return REGDB_E_CLASSNOTREG;

    IUnknownVtbl* vtbl = *(IUnknownVtbl**)unknown;
    int hr = vtbl->QueryInterface(unknown, iid, out);
    vtbl->Release(unknown);
    return hr;
}
