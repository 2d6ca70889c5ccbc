/* Stand-in for Windows' kernel32.dll: the few memory calls the plug-in makes
   (GetCurrentProcess, ReadProcessMemory, WriteProcessMemory, VirtualQuery,
   VirtualAlloc), over the process's own memory (these machines run Linux).
   Built as libkernel32.dll.so, which .NET finds for DllImport("kernel32.dll"). */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/uio.h>

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define MEM_IMAGE 0x1000000
#define USER_END 0x7fffffffffffUL /* last user-space address */

/* The 64-bit Windows MEMORY_BASIC_INFORMATION layout (48 bytes). */
typedef struct {
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId, pad1;
    uint64_t RegionSize;
    uint32_t State, Protect, Type, pad2;
} MEMORY_BASIC_INFORMATION;

void *GetCurrentProcess(void) { return (void *)-1; }

/* Moves size bytes between this process's addresses; returns how many moved. */
static size_t move(void *remote, void *local, size_t size, int write)
{
    size_t done = 0;
    while (done < size) {
        struct iovec l = { (char *)local + done, size - done };
        struct iovec r = { (char *)remote + done, size - done };
        ssize_t n = write ? process_vm_writev(getpid(), &l, 1, &r, 1, 0)
                          : process_vm_readv(getpid(), &l, 1, &r, 1, 0);
        if (n <= 0) break;
        done += (size_t)n;
    }
    return done;
}

int ReadProcessMemory(void *process, void *address, void *buffer, size_t size, size_t *read)
{
    size_t n = move(address, buffer, size, 0);
    if (read) *read = n;
    return n == size;
}

int WriteProcessMemory(void *process, void *address, const void *buffer, size_t size, size_t *written)
{
    size_t n = move(address, (void *)buffer, size, 1);
    if (written) *written = n;
    return n == size;
}

static uint32_t protection(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;
    return w ? 0x04 : r ? 0x02 : 0x01;
}

/* Describes the mapping (or the gap) holding address, from /proc/self/maps. */
size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    unsigned long page = (unsigned long)sysconf(_SC_PAGESIZE);
    unsigned long at = (unsigned long)address & ~(page - 1), start, end, gap_end = USER_END + 1;
    char line[4096], perms[5], path[4096];
    if ((unsigned long)address >= USER_END || length < sizeof *info) return 0;
    memset(info, 0, sizeof *info);
    info->BaseAddress = at;
    FILE *maps = fopen("/proc/self/maps", "r");
    if (!maps) return 0;
    while (fgets(line, sizeof line, maps)) {
        path[0] = 0;
        if (sscanf(line, "%lx-%lx %4s %*s %*s %*s %4095[^\n]", &start, &end, perms, path) < 3) continue;
        if (end <= at) continue;
        if (start > at) { gap_end = start < gap_end ? start : gap_end; break; }
        fclose(maps);
        info->AllocationBase = start;
        info->AllocationProtect = info->Protect = protection(perms);
        info->RegionSize = end - at;
        info->State = MEM_COMMIT;
        info->Type = path[0] != '/' ? MEM_PRIVATE : perms[3] == 's' ? MEM_MAPPED : MEM_IMAGE;
        return sizeof *info;
    }
    fclose(maps);
    info->RegionSize = gap_end - at;
    info->State = MEM_FREE;
    info->Protect = 0x01;
    return sizeof *info;
}

/* Fresh zeroed read-write pages; the address is only a hint. */
void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protect)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    if (size == 0) return NULL;
    size = (size + page - 1) & ~(page - 1);
    void *p = mmap(address, size, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    return p == MAP_FAILED ? NULL : p;
}
