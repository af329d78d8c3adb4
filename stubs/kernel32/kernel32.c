/*
 * Stand-in for the Windows kernel32 functions that WindowsAllocatedSizeProvider calls, for running
 * FileAgent under Mono on Linux. FileAgent.Infrastructure.Windows.dll.config maps kernel32.dll to
 * this library. Each function computes its Windows answer from stat()/statvfs(): the allocated
 * size from st_blocks, the cluster size from the file system's block size, the link count, and a
 * file identity from st_dev and st_ino. Errors are reported through errno as Windows error codes,
 * which Mono hands to Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_GEN_FAILURE 31
#define INVALID_FILE_SIZE 0xFFFFFFFFu
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80

typedef struct {
    uint32_t low;
    uint32_t high;
} FILETIME;

typedef struct {
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime;
    FILETIME ftLastAccessTime;
    FILETIME ftLastWriteTime;
    uint32_t dwVolumeSerialNumber;
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t nNumberOfLinks;
    uint32_t nFileIndexHigh;
    uint32_t nFileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

static int windows_error(int error)
{
    switch (error) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_GEN_FAILURE;
    }
}

/* UTF-16 (as Mono passes LPCWSTR) to a newly allocated UTF-8 string. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    if (!result) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = (char)c;
        else if (c < 0x800) { *out++ = (char)(0xC0 | c >> 6); *out++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *out++ = (char)(0xE0 | c >> 12); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
        else { *out++ = (char)(0xF0 | c >> 18); *out++ = (char)(0x80 | (c >> 12 & 0x3F)); *out++ = (char)(0x80 | (c >> 6 & 0x3F)); *out++ = (char)(0x80 | (c & 0x3F)); }
    }
    *out = 0;
    return result;
}

static int stat_utf16(const uint16_t *path, struct stat *info)
{
    char *native = to_utf8(path);
    if (!native) { errno = ERROR_NOT_ENOUGH_MEMORY; return -1; }
    int status = stat(native, info);
    int error = errno;
    free(native);
    if (status != 0) errno = windows_error(error);
    return status;
}

/* The bytes the file occupies on disk, split into low and high halves. */
uint32_t GetCompressedFileSizeW(const uint16_t *path, uint32_t *high)
{
    struct stat info;
    if (stat_utf16(path, &info) != 0) {
        if (high) *high = 0;
        return INVALID_FILE_SIZE;
    }
    uint64_t size = (uint64_t)info.st_blocks * 512u;
    if (high) *high = (uint32_t)(size >> 32);
    errno = 0;
    return (uint32_t)size;
}

/* One sector per cluster whose size is the file system's block size. */
int GetDiskFreeSpaceW(const uint16_t *root, uint32_t *sectorsPerCluster, uint32_t *bytesPerSector,
                      uint32_t *freeClusters, uint32_t *totalClusters)
{
    char *native = to_utf8(root);
    if (!native) { errno = ERROR_NOT_ENOUGH_MEMORY; return 0; }
    struct statvfs info;
    int status = statvfs(native, &info);
    int error = errno;
    free(native);
    if (status != 0) { errno = windows_error(error); return 0; }
    if (sectorsPerCluster) *sectorsPerCluster = 1;
    if (bytesPerSector) *bytesPerSector = (uint32_t)info.f_bsize;
    if (freeClusters) *freeClusters = (uint32_t)(info.f_bavail > UINT32_MAX ? UINT32_MAX : info.f_bavail);
    if (totalClusters) *totalClusters = (uint32_t)(info.f_blocks > UINT32_MAX ? UINT32_MAX : info.f_blocks);
    return 1;
}

/* Opens the file for reading its attributes only; the handle is the file descriptor. */
intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, intptr_t templateFile)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)templateFile;
    char *native = to_utf8(path);
    if (!native) { errno = ERROR_NOT_ENOUGH_MEMORY; return -1; }
    int descriptor = open(native, O_PATH | O_CLOEXEC);
    int error = errno;
    free(native);
    if (descriptor < 0) { errno = windows_error(error); return -1; }
    return descriptor;
}

static void to_filetime(struct timespec time, FILETIME *result)
{
    /* 100-ns intervals since 1601-01-01. */
    uint64_t value = ((uint64_t)time.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)time.tv_nsec / 100u;
    result->low = (uint32_t)value;
    result->high = (uint32_t)(value >> 32);
}

int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *result)
{
    struct stat info;
    if (fstat((int)handle, &info) != 0) { errno = windows_error(errno); return 0; }
    memset(result, 0, sizeof *result);
    result->dwFileAttributes = S_ISDIR(info.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    to_filetime(info.st_ctim, &result->ftCreationTime);
    to_filetime(info.st_atim, &result->ftLastAccessTime);
    to_filetime(info.st_mtim, &result->ftLastWriteTime);
    result->dwVolumeSerialNumber = (uint32_t)info.st_dev;
    result->nFileSizeHigh = (uint32_t)((uint64_t)info.st_size >> 32);
    result->nFileSizeLow = (uint32_t)info.st_size;
    result->nNumberOfLinks = (uint32_t)info.st_nlink;
    result->nFileIndexHigh = (uint32_t)((uint64_t)info.st_ino >> 32);
    result->nFileIndexLow = (uint32_t)info.st_ino;
    errno = 0;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    if (close((int)handle) != 0) { errno = windows_error(errno); return 0; }
    return 1;
}
