/*
 * Stand-in for the kernel32.dll functions the client calls: file mapping (CreateFileMappingW,
 * MapViewOfFile, UnmapViewOfFile, CloseHandle) and MoveFileExW. Built as libkernel32.so; the
 * client's DllImport("kernel32") finds it on LD_LIBRARY_PATH. A file handle is what Mono's
 * FileStream.Handle gives: the file descriptor. A mapping handle is a pointer to a Mapping kept in a
 * list, so CloseHandle can tell it from a descriptor. Failures set errno, which Mono reports as the
 * last Win32 error.
 *
 * MapViewOfFile's desired access arrives as the client declares it: a
 * System.IO.MemoryMappedFiles.MemoryMappedFileAccess value, not FILE_MAP_* flags.
 *
 * MoveFileExW moves at once, except with MOVEFILE_DELAY_UNTIL_REBOOT: then it records the move as a
 * line "source -> destination" (a delete, with no destination, as "source ->") in the state file
 * movefileex.txt, where Windows would queue it for the next restart.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>
#include "state.h"

#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_WRITECOPY 0x08
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40

enum { ACCESS_READWRITE, ACCESS_READ, ACCESS_WRITE, ACCESS_COPYONWRITE, ACCESS_READEXECUTE, ACCESS_READWRITEEXECUTE };

#define MOVEFILE_REPLACE_EXISTING 0x01
#define MOVEFILE_COPY_ALLOWED 0x02
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x04

typedef struct Mapping { int fd; off_t size; int prot; int priv; struct Mapping* next; } Mapping;
typedef struct View { void* addr; size_t len; struct View* next; } View;

static Mapping* mappings;
static View* views;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* The name would let other processes open the same mapping; here they share the bytes by mapping
   the same file, so the name is not kept. */
void* CreateFileMappingW(void* file, void* attributes, unsigned protect, unsigned sizeHigh, unsigned sizeLow, const uint16_t* name)
{
    int fd = (int)(intptr_t)file, prot, priv = 0;
    switch (protect & 0xff) {
    case PAGE_READONLY: prot = PROT_READ; break;
    case PAGE_READWRITE: prot = PROT_READ | PROT_WRITE; break;
    case PAGE_WRITECOPY: prot = PROT_READ | PROT_WRITE; priv = 1; break;
    case PAGE_EXECUTE_READ: prot = PROT_READ | PROT_EXEC; break;
    case PAGE_EXECUTE_READWRITE: prot = PROT_READ | PROT_WRITE | PROT_EXEC; break;
    default: errno = EINVAL; return NULL;
    }

    struct stat st;
    if (fstat(fd, &st) != 0)
        return NULL;
    /* Sizes of zero take the file's size; an empty file cannot be mapped. A larger size grows
       the file, which only a writable, shared mapping may do. */
    off_t size = ((off_t)sizeHigh << 32) | sizeLow;
    if (size == 0)
        size = st.st_size;
    if (size == 0) { errno = EINVAL; return NULL; }
    if (size > st.st_size) {
        if (!(prot & PROT_WRITE) || priv) { errno = EACCES; return NULL; }
        if (ftruncate(fd, size) != 0)
            return NULL;
    }

    Mapping* m = malloc(sizeof *m);
    m->fd = dup(fd);    /* the mapping keeps the file open after its handle is closed, as on Windows */
    if (m->fd < 0) { free(m); return NULL; }
    m->size = size;
    m->prot = prot;
    m->priv = priv;
    pthread_mutex_lock(&lock);
    m->next = mappings;
    mappings = m;
    pthread_mutex_unlock(&lock);
    return m;
}

static Mapping** find_mapping(void* handle)
{
    Mapping** p = &mappings;
    while (*p && *p != handle)
        p = &(*p)->next;
    return p;
}

/* The offset must be a multiple of the page size (Windows asks for its allocation granularity);
   a length of zero maps to the end of the mapping. */
void* MapViewOfFile(void* handle, unsigned access, unsigned offsetHigh, unsigned offsetLow, unsigned length)
{
    int want, priv = 0;
    switch (access) {
    case ACCESS_READWRITE: case ACCESS_WRITE: want = PROT_READ | PROT_WRITE; break;
    case ACCESS_READ: want = PROT_READ; break;
    case ACCESS_COPYONWRITE: want = PROT_READ | PROT_WRITE; priv = 1; break;
    case ACCESS_READEXECUTE: want = PROT_READ | PROT_EXEC; break;
    case ACCESS_READWRITEEXECUTE: want = PROT_READ | PROT_WRITE | PROT_EXEC; break;
    default: errno = EINVAL; return NULL;
    }

    pthread_mutex_lock(&lock);
    Mapping* m = *find_mapping(handle);
    if (!m) { pthread_mutex_unlock(&lock); errno = EBADF; return NULL; }
    int fd = m->fd;
    off_t size = m->size;
    /* A copy-on-write view writes only to its own pages, so it needs only read access. */
    int need = priv ? want & ~PROT_WRITE : want;
    priv |= m->priv;
    int allowed = (need & ~m->prot) == 0;
    pthread_mutex_unlock(&lock);
    if (!allowed) { errno = EACCES; return NULL; }

    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    if (offset % sysconf(_SC_PAGESIZE) != 0 || offset >= size) { errno = EINVAL; return NULL; }
    size_t len = length ? length : (size_t)(size - offset);
    if (offset + (off_t)len > size) { errno = EINVAL; return NULL; }

    void* addr = mmap(NULL, len, want, priv ? MAP_PRIVATE : MAP_SHARED, fd, offset);
    if (addr == MAP_FAILED)
        return NULL;
    View* v = malloc(sizeof *v);
    v->addr = addr;
    v->len = len;
    pthread_mutex_lock(&lock);
    v->next = views;
    views = v;
    pthread_mutex_unlock(&lock);
    return addr;
}

int UnmapViewOfFile(void* addr)
{
    pthread_mutex_lock(&lock);
    View** p = &views;
    while (*p && (*p)->addr != addr)
        p = &(*p)->next;
    View* v = *p;
    if (v)
        *p = v->next;
    pthread_mutex_unlock(&lock);
    if (!v) { errno = EINVAL; return 0; }
    int ok = munmap(v->addr, v->len) == 0;
    free(v);
    return ok;
}

/* Closes a mapping handle; views made from it stay usable until unmapped. Any other handle is a
   descriptor that Mono owns and closes itself when its FileStream is closed: closing it here would
   leave Mono's handle table pointing at a number the next open reuses (which aborts Mono), so it
   is left open and the call fails. */
int CloseHandle(void* handle)
{
    pthread_mutex_lock(&lock);
    Mapping** p = find_mapping(handle);
    Mapping* m = *p;
    if (m)
        *p = m->next;
    pthread_mutex_unlock(&lock);
    if (!m) { errno = EBADF; return 0; }
    close(m->fd);
    free(m);
    return 1;
}

static char* utf8(const uint16_t* s)
{
    if (!s)
        return NULL;
    size_t n = 0;
    while (s[n])
        n++;
    char* out = malloc(n * 3 + 1);
    char* o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = c;
        } else if (c < 0x800) {
            *o++ = 0xC0 | c >> 6;
            *o++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *o++ = 0xE0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        } else {
            *o++ = 0xF0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3F);
            *o++ = 0x80 | (c >> 6 & 0x3F);
            *o++ = 0x80 | (c & 0x3F);
        }
    }
    *o = 0;
    return out;
}

/* Copies a regular file and removes the original: a move across file systems. */
static int copy_and_delete(const char* from, const char* to)
{
    struct stat st;
    if (stat(from, &st) != 0 || !S_ISREG(st.st_mode)) { errno = EXDEV; return 0; }
    int in = open(from, O_RDONLY);
    if (in < 0)
        return 0;
    int out = open(to, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777);
    if (out < 0) { close(in); return 0; }
    char buf[65536];
    ssize_t n = 0;
    while ((n = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, n) != n) { n = -1; break; }
    close(in);
    if (close(out) != 0 || n < 0) { unlink(to); return 0; }
    return unlink(from) == 0;
}

static int record_delayed(const char* from, const char* to)
{
    char path[4096];
    state_path("movefileex.txt", path, sizeof path);
    FILE* f = fopen(path, "a");
    if (!f)
        return 0;
    fprintf(f, "%s ->%s%s\n", from, to ? " " : "", to ? to : "");
    return fclose(f) == 0;
}

int MoveFileExW(const uint16_t* existing, const uint16_t* newName, unsigned flags)
{
    char* from = utf8(existing);
    char* to = utf8(newName);
    int ok = 0;
    struct stat st;
    if (!from) {
        errno = EINVAL;
    } else if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {
        ok = record_delayed(from, to);
    } else if (!to) {
        errno = EINVAL;     /* only a move at restart may leave out the destination */
    } else if (!(flags & MOVEFILE_REPLACE_EXISTING) && lstat(to, &st) == 0) {
        errno = EEXIST;
    } else if (rename(from, to) == 0) {
        ok = 1;
    } else if (errno == EXDEV && (flags & MOVEFILE_COPY_ALLOWED)) {
        ok = copy_and_delete(from, to);
    }
    int err = errno;
    free(from);
    free(to);
    errno = err;
    return ok;
}
