/* Stand-in for the three kernel32 calls GARNOVIO's RUISDK makes to load the telemetry SDK
   (LoadLibrary, GetProcAddress, FreeLibrary), for running under Mono: GARNOVIO.dll.config maps
   kernel32.dll onto this library, which hands the calls on to dlopen/dlsym/dlclose. The Windows
   path RUISDK builds ("<folder>\<name>.x64.dll") is turned into "<folder>/<name>.x64.so". */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *libraryName)
{
    size_t n = strlen(libraryName);
    char *path = malloc(n + 1);
    void *handle;
    if (path == NULL)
        return NULL;
    for (size_t i = 0; i <= n; i++)
        path[i] = libraryName[i] == '\\' ? '/' : libraryName[i];
    if (n > 4 && strcasecmp(path + n - 4, ".dll") == 0)
        strcpy(path + n - 4, ".so");
    handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return handle;
}

__attribute__((visibility("default"))) void *GetProcAddress(void *libraryHandle, const char *procedureName)
{
    return dlsym(libraryHandle, procedureName);
}

__attribute__((visibility("default"))) int FreeLibrary(void *libraryHandle)
{
    return dlclose(libraryHandle) == 0;
}
