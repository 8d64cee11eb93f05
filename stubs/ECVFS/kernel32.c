/*
 * Stand-in for the Windows host's kernel32 file calls that the drive (011) makes through
 * P/Invoke: FileHelper's CloseHandle, GetFileSize, SetFilePointer and SetEndOfFile, and the
 * file calls of MyWorkerClass. A handle is a POSIX file descriptor; errors are left in errno,
 * which Mono hands on as the last Win32 error. ECVFS.dll.config, copied beside 011 as
 * NordeTor.dll.config too, maps "kernel32.dll" to this library under Mono; Windows uses its own
 * kernel32.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *templ)
{
    static const int creation[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    int mode = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (disposition < 1 || disposition > 5) { errno = EINVAL; return -1; }
    char *path = utf8(name);
    int fd = open(path, mode | creation[disposition], 0644);
    free(path);
    return fd;
}

int CloseHandle(intptr_t h) { return close((int)h) == 0; }

uint32_t GetFileSize(intptr_t h, uint32_t *high)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return 0xFFFFFFFFu;
    if (high) *high = (uint32_t)((uint64_t)st.st_size >> 32);
    return (uint32_t)st.st_size;
}

uint32_t SetFilePointer(intptr_t h, int32_t distance, int32_t *high, uint32_t method)
{
    int64_t offset = high ? (((int64_t)*high << 32) | (uint32_t)distance) : distance;
    off_t at = lseek((int)h, offset, method == 1 ? SEEK_CUR : method == 2 ? SEEK_END : SEEK_SET);
    if (at < 0) return 0xFFFFFFFFu;
    if (high) *high = (int32_t)(at >> 32);
    return (uint32_t)at;
}

int SetEndOfFile(intptr_t h)
{
    off_t at = lseek((int)h, 0, SEEK_CUR);
    return at >= 0 && ftruncate((int)h, at) == 0;
}

int WriteFile(intptr_t h, const void *buffer, uint32_t count, uint32_t *done, void *overlapped)
{
    ssize_t n = write((int)h, buffer, count);
    if (done) *done = n < 0 ? 0 : (uint32_t)n;
    return n >= 0;
}
