/*
 * Stand-in for the Windows shell32.dll function ShellIconProvider calls (SHGetFileInfoW), for
 * running under Mono, which looks for shell32.dll as libshell32.so beside the assembly. It has no
 * icons: it clears the result and returns 0 ("no icon"), so the program draws its own icons.
 * FileAgent.WinForms.csproj builds it with gcc when not building on Windows.
 */
#include <stdint.h>
#include <string.h>

uintptr_t SHGetFileInfoW(const uint16_t *path, uint32_t file_attributes, void *info, uint32_t info_size, uint32_t flags)
{
    (void)path;
    (void)file_attributes;
    (void)flags;
    if (info != NULL)
    {
        memset(info, 0, info_size);
    }

    return 0;
}
