/* kernel32.c - a plain stand-in of the Windows kernel32.dll for running on Linux, not the real
   thing. Only the imported functions: no process can be opened; the memory load is Linux's. */
#include "win32.h"
#include <stdio.h>
#include <string.h>

typedef struct { uint32_t length, load; uint64_t totalPhys, availPhys, rest[5]; } MEMORYSTATUSEX;

static int module;   /* what the made-up module handle points at */

H GetModuleHandleW (const uint16_t *name) { return (H)&module; }
H OpenProcess (int access, BOOL inherit, int pid) { return 0; }
BOOL QueryFullProcessImageNameW (H h, int flags, uint16_t *name, int *size) { return 0; }
BOOL CloseHandle (H h) { return 1; }

BOOL GlobalMemoryStatusEx (MEMORYSTATUSEX *m)
{
  unsigned long long v, total = 0, avail = 0;
  char key[64];
  FILE *f = fopen ("/proc/meminfo", "r");
  while (f && fscanf (f, "%63s %llu%*[^\n]", key, &v) == 2) {
    if (!strcmp (key, "MemTotal:")) total = v;
    if (!strcmp (key, "MemAvailable:")) avail = v;
  }
  if (f) fclose (f);
  if (!total) return 0;
  m->load = 100 * (total - avail) / total;
  m->totalPhys = total * 1024;
  m->availPhys = avail * 1024;
  return 1;
}
