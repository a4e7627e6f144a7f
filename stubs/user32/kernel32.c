/* Stand-in for the kernel32.dll functions that src/Native.cs declares (Mono finds
 * DllImport("kernel32.dll") as libkernel32.so beside the program). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/syscall.h>

unsigned GetCurrentThreadId(void) { return syscall(SYS_gettid); }

/* NULL: the program itself. A name: the mapped file of that name ("user32.dll" is
 * libuser32.so here), its load address as the handle; NULL when none is loaded. */
void *GetModuleHandle(const uint16_t *name)
{
    char n[256], lib[300], line[1024];
    size_t i;
    void *h = NULL;
    if (!name) return dlopen(NULL, RTLD_LAZY);
    for (i = 0; name[i] && i < sizeof n - 1; i++) n[i] = (char)name[i];
    n[i] = 0;
    char *dot = strrchr(n, '.');
    snprintf(lib, sizeof lib, "lib%.*s.so", dot ? (int)(dot - n) : (int)i, n);
    FILE *f = fopen("/proc/self/maps", "r");
    while (!h && f && fgets(line, sizeof line, f))
    {
        char *base = strrchr(line, '/');
        if (!base) continue;
        base[strcspn(base, "\n")] = 0;
        if (!strcasecmp(base + 1, n) || !strcasecmp(base + 1, lib)) h = (void *)strtoul(line, NULL, 16);
    }
    if (f) fclose(f);
    return h;
}
