/* pdh.c - a plain stand-in of the Windows pdh.dll for running on Linux, not the real thing.
   Only the imported functions. There are no performance counters: the query does not open and
   every other call fails, so CPU and GPU read 0. */
#include "win32.h"
#include <string.h>

#define NO_OBJECT      ((int)0xC0000BB8)   /* PDH_CSTATUS_NO_OBJECT */
#define INVALID_HANDLE ((int)0xC0000BBC)   /* PDH_INVALID_HANDLE */

int PdhOpenQueryW (const uint16_t *src, H user, H *q) { *q = 0; return NO_OBJECT; }
int PdhAddEnglishCounterW (H q, const uint16_t *path, H user, H *c) { *c = 0; return INVALID_HANDLE; }
int PdhCollectQueryData (H q) { return INVALID_HANDLE; }
int PdhGetFormattedCounterValue (H c, uint32_t fmt, H type, void *v) { memset (v, 0, 16); return INVALID_HANDLE; }
int PdhGetFormattedCounterArrayW (H c, uint32_t fmt, uint32_t *size, uint32_t *count, void *buf) { return INVALID_HANDLE; }
int PdhCloseQuery (H q) { return 0; }
