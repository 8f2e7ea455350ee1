/*
 * Stand-in for kernel32.dll under Mono, built as libkernel32.so. Mono looks kernel32.dll functions
 * up inside its own process, so this library is loaded with LD_PRELOAD. Only the two functions that
 * QuotaWriter reaches: GetFileInformationByHandle (PlainFile) and MoveFileEx (Replace). Under Mono a
 * file handle is a file descriptor; failures return 0 with errno set, which Mono hands to
 * Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

/* BY_HANDLE_FILE_INFORMATION: FILETIMEs are two DWORDs, low part first. */
typedef struct {
    uint32_t attributes;
    uint32_t creation[2], access[2], write[2];
    uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} FileInformation;

static void FileTime(uint32_t *target, struct timespec time)
{
    /* 100-nanosecond intervals since 1601-01-01 */
    uint64_t value = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)time.tv_nsec / 100;
    target[0] = (uint32_t)value;
    target[1] = (uint32_t)(value >> 32);
}

int GetFileInformationByHandle(intptr_t handle, FileInformation *info)
{
    struct stat status;
    if (fstat((int)handle, &status) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(status.st_mode) ? 0x10 : 0x80;
    if (!(status.st_mode & S_IWUSR)) info->attributes |= 0x1;
    FileTime(info->creation, status.st_ctim);
    FileTime(info->access, status.st_atim);
    FileTime(info->write, status.st_mtim);
    info->volume = (uint32_t)status.st_dev;
    info->sizeHigh = (uint32_t)((uint64_t)status.st_size >> 32);
    info->sizeLow = (uint32_t)status.st_size;
    info->links = (uint32_t)status.st_nlink;
    info->indexHigh = (uint32_t)((uint64_t)status.st_ino >> 32);
    info->indexLow = (uint32_t)status.st_ino;
    return 1;
}

#define MOVEFILE_REPLACE_EXISTING 1
#define MOVEFILE_WRITE_THROUGH 8

/* rename() replaces the target atomically; write-through also flushes the target's folder. */
int MoveFileEx(const uint16_t *from, const uint16_t *to, uint32_t flags)
{
    char *source = Utf8(from), *target = Utf8(to);
    int done = 0, error = ENOMEM;
    struct stat status;
    if (source && target) {
        if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(target, &status) == 0) error = EEXIST;
        else if (rename(source, target) != 0) error = errno;
        else {
            done = 1;
            if (flags & MOVEFILE_WRITE_THROUGH) {
                char *slash = strrchr(target, '/');
                if (slash) *slash = 0;
                int folder = open(slash ? (slash == target ? "/" : target) : ".", O_RDONLY | O_DIRECTORY);
                if (folder >= 0) { fsync(folder); close(folder); }
            }
        }
    }
    free(source);
    free(target);
    if (!done) errno = error;
    return done;
}
