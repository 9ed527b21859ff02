/* Stand-in for the parts of kernel32.dll and user32.dll that HullCFD.exe calls, for Mono on Linux.
 * A Mono dllmap in $HOME/.mono/config sends both DLLs here. Each call answers from this machine:
 * memory from sysinfo, cores from /sys, paths from realpath, volumes and free space from stat and
 * statvfs. Strings arrive as UTF-16, as Mono passes CharSet.Unicode. */
#define _GNU_SOURCE
#include <glob.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/sysinfo.h>

typedef uint16_t wchar16;

int SetProcessDPIAware(void) { return 1; }

struct memory { uint32_t size, load; uint64_t total, free, page_total, page_free, virtual_total, virtual_free, extended; };

int GlobalMemoryStatusEx(struct memory *m) {
    struct sysinfo s;
    if (m->size != sizeof *m || sysinfo(&s) != 0) return 0;
    m->total = (uint64_t)s.totalram * s.mem_unit;
    m->free = (uint64_t)(s.freeram + s.bufferram) * s.mem_unit;
    m->page_total = m->total + (uint64_t)s.totalswap * s.mem_unit;
    m->page_free = m->free + (uint64_t)s.freeswap * s.mem_unit;
    m->virtual_total = 1ULL << 47;
    m->virtual_free = m->virtual_total;
    m->extended = 0;
    m->load = m->total ? (uint32_t)(100 - m->free * 100 / m->total) : 0;
    return 1;
}

/* One RelationProcessorCore record (48 bytes) per physical core: a core is a distinct
 * (package, core) pair in /sys, its mask the logical processors that share it. */
#pragma pack(push, 1)
struct core { uint32_t relationship, size; uint8_t flags, efficiency, reserved[20]; uint16_t groups; uint64_t mask; uint16_t group, unused[3]; };
#pragma pack(pop)

int GetLogicalProcessorInformationEx(int relationship, struct core *buffer, uint32_t *length) {
    long ids[64]; uint64_t masks[64]; int count = 0;
    glob_t cpus;
    if (relationship != 0 || glob("/sys/devices/system/cpu/cpu[0-9]*/topology/core_id", 0, NULL, &cpus) != 0) return 0;
    for (size_t i = 0; i < cpus.gl_pathc; i++) {
        char path[PATH_MAX]; long cpu, package = 0, id = 0; FILE *f;
        if (sscanf(cpus.gl_pathv[i], "/sys/devices/system/cpu/cpu%ld", &cpu) != 1 || cpu >= 64) continue;
        if ((f = fopen(cpus.gl_pathv[i], "r"))) { if (fscanf(f, "%ld", &id) != 1) id = 0; fclose(f); }
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%ld/topology/physical_package_id", cpu);
        if ((f = fopen(path, "r"))) { if (fscanf(f, "%ld", &package) != 1) package = 0; fclose(f); }
        int j = 0;
        while (j < count && ids[j] != (package << 32 | id)) j++;
        if (j == count) { ids[count] = package << 32 | id; masks[count++] = 0; }
        masks[j] |= 1ULL << cpu;
    }
    globfree(&cpus);
    uint32_t needed = count * (uint32_t)sizeof(struct core);
    if (buffer == NULL || *length < needed) { *length = needed; return 0; }
    memset(buffer, 0, needed);
    for (int j = 0; j < count; j++) {
        buffer[j].size = sizeof(struct core);
        buffer[j].flags = __builtin_popcountll(masks[j]) > 1;
        buffer[j].groups = 1;
        buffer[j].mask = masks[j];
    }
    *length = needed;
    return 1;
}

static void narrow(const wchar16 *text, char *out, size_t size) {
    size_t n = 0;
    for (; *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c == '\\') out[n++] = '/'; /* Windows separators, as Mono's MONO_IOMAP maps them */
        else if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static size_t widen(const char *text, wchar16 *out, size_t size) {
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (s[0] & 0x3F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (s[0] & 0x3F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (s[0] & 0x3F); s += 1; }
        if (c >= 0x10000) {
            if (n + 2 < size) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else { if (n + 1 < size) out[n] = c; n++; }
    }
    if (n < size) out[n] = 0;
    return n;
}

/* A handle is a slot that holds the opened folder's resolved path; its number lies above any file
 * descriptor, so Mono's own close of it touches nothing. */
#define SLOTS 64
#define FIRST_HANDLE 0x7FFF0000L
static char *opened[SLOTS];
static unsigned next_slot;

intptr_t CreateFileW(const wchar16 *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
    char name[PATH_MAX * 2], real[PATH_MAX];
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template;
    narrow(path, name, sizeof name);
    if (!realpath(name, real)) return -1;
    unsigned slot = __atomic_fetch_add(&next_slot, 1, __ATOMIC_RELAXED) % SLOTS;
    free(opened[slot]);
    opened[slot] = strdup(real);
    return FIRST_HANDLE + slot;
}

/* Flag 0 gives the resolved path; flag 1 (VOLUME_NAME_GUID) gives \\?\Volume{device}\path, one
 * name for every folder of a file system. */
uint32_t GetFinalPathNameByHandleW(intptr_t handle, wchar16 *out, uint32_t capacity, uint32_t flags) {
    char text[PATH_MAX + 64]; struct stat s;
    if (handle < FIRST_HANDLE || handle >= FIRST_HANDLE + SLOTS || !opened[handle - FIRST_HANDLE]) return 0;
    const char *path = opened[handle - FIRST_HANDLE];
    if (flags == 0) snprintf(text, sizeof text, "%s", path);
    else if (flags == 1 && stat(path, &s) == 0) snprintf(text, sizeof text, "\\\\?\\Volume{%016llx}\\%s", (unsigned long long)s.st_dev, path + 1);
    else return 0;
    size_t n = widen(text, out, capacity);
    return n < capacity ? (uint32_t)n : (uint32_t)n + 1;
}

int GetDiskFreeSpaceExW(const wchar16 *directory, uint64_t *free_to_caller, uint64_t *total, uint64_t *total_free) {
    char name[PATH_MAX * 2]; struct statvfs s;
    narrow(directory, name, sizeof name);
    if (statvfs(name, &s) != 0) return 0;
    if (free_to_caller) *free_to_caller = (uint64_t)s.f_bavail * s.f_frsize;
    if (total) *total = (uint64_t)s.f_blocks * s.f_frsize;
    if (total_free) *total_free = (uint64_t)s.f_bfree * s.f_frsize;
    return 1;
}
