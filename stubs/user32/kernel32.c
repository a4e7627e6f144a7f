/* Stand-in for the kernel32.dll functions that src/Native.cs declares. Copyless.exe.config maps
 * DllImport("kernel32.dll") to this libkernel32.so beside the program. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

unsigned GetCurrentThreadId(void) { return syscall(SYS_gettid); }

/* The program asks only for its own module (NULL); other names are not loaded here. */
void *GetModuleHandle(const uint16_t *name) { return name ? NULL : dlopen(NULL, RTLD_LAZY); }
