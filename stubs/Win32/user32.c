/* user32.c - a plain stand-in of the Windows user32.dll for running on Linux, not the real thing.
   Only the imported functions. It answers like a session with no game: one 1920x1080 monitor at
   96 dpi, no foreground window, no messages, made-up window handles. With BRIDGE_SCREEN=<file>,
   DrawTextW prints each text to stderr and UpdateLayeredWindow writes the frame to <file> (PAM, its
   place on the screen in a '# AT x y' line). */
#include "win32.h"
#include <stdio.h>
#include <string.h>

static int window, monitor;   /* what the made-up handles point at */
static Gdi screen = { .tag = DC };

typedef struct { int x, y; } POINT;   /* also SIZE */
typedef struct { int l, t, r, b; } RECT;
typedef struct { int size; RECT mon, work; uint32_t flags; } MONITORINFO;

uint32_t GetDpiForSystem (void) { return 96; }
uint16_t RegisterClassExW (const void *wc) { return 0xC001; }
H CreateWindowExW (uint32_t ex, const uint16_t *cls, const uint16_t *name, uint32_t style, int x, int y,
                   int w, int h, H parent, H menu, H inst, H param) { return (H)&window; }
H DefWindowProcW (H h, uint32_t m, H w, H l) { return 0; }
int GetMessageW (void *msg, H h, uint32_t min, uint32_t max) { memset (msg, 0, 48); return 0; }
BOOL TranslateMessage (const void *msg) { return 1; }
H DispatchMessageW (const void *msg) { return 0; }
BOOL PostMessageW (H h, uint32_t m, H w, H l) { return 1; }
void PostQuitMessage (int code) { }
BOOL ShowWindow (H h, int cmd) { return 1; }
BOOL SetWindowPos (H h, H after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
BOOL SetWindowCompositionAttribute (H h, void *data) { return 1; }
H GetForegroundWindow (void) { return 0; }
uint32_t GetWindowThreadProcessId (H h, uint32_t *pid) { *pid = 0; return 0; }
H MonitorFromWindow (H h, uint32_t flags) { return (H)&monitor; }
H GetDC (H h) { return (H)&screen; }
int ReleaseDC (H h, H dc) { return 1; }

/* The window would own the region from here on; nothing keeps it, so it is freed. */
int SetWindowRgn (H h, H rgn, BOOL redraw)
{
  Gdi *g = obj (rgn, RGN);
  if (g) { g->tag = 0; free (g); }
  return 1;
}

BOOL GetMonitorInfoW (H m, MONITORINFO *mi)
{
  mi->mon = mi->work = (RECT){ 0, 0, 1920, 1080 };
  mi->flags = 1;   /* MONITORINFOF_PRIMARY */
  return 1;
}

/* Draws nothing; the height returned is the font's. */
int DrawTextW (H dc, const uint16_t *s, int n, RECT *rc, int format)
{
  Gdi *d = obj (dc, DC);
  if (getenv ("BRIDGE_SCREEN")) {
    int len = 0, i, k;
    while (n < 0 ? s[len] : len < n) len++;
    unsigned char *o = malloc (len * 3 + 1), *p = o;
    for (i = 0; i < len; i++) {   /* UTF-16 to UTF-8 */
      uint32_t c = s[i];
      if ((c & 0xFC00) == 0xD800 && i + 1 < len && (s[i + 1] & 0xFC00) == 0xDC00)
        c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
      k = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
      *p++ = k ? 0xF0 << (3 - k) | c >> 6 * k : c;
      while (k--) *p++ = 0x80 | (c >> 6 * k & 63);
    }
    *p++ = '\n';
    fwrite (o, 1, p - o, stderr);
    free (o);
  }
  return d && d->font ? d->font->h : 16;
}

/* Writes the bitmap selected into src (top-down premultiplied BGRA ints, from 0,0) as RGBA. */
BOOL UpdateLayeredWindow (H h, H dst, POINT *pos, const POINT *size, H src, const POINT *at,
                          uint32_t key, const void *blend, uint32_t flags)
{
  const char *file = getenv ("BRIDGE_SCREEN");
  Gdi *d = obj (src, DC), *b = d ? d->bmp : 0;
  char tmp[4096];
  FILE *f;
  int w = size->x, hh = size->y, x, y;
  if (!file || !*file || !b || !b->bits) return 1;
  if (w < 0 || hh < 0 || w > b->w || hh > b->h) return 0;
  snprintf (tmp, sizeof tmp, "%s.tmp", file);
  if (!(f = fopen (tmp, "wb"))) return 1;
  /* Where on the screen it goes, as a comment line of the header. */
  fprintf (f, "P7\n# AT %d %d\nWIDTH %d\nHEIGHT %d\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n", pos->x, pos->y, w, hh);
  for (y = 0; y < hh; y++)
    for (x = 0; x < w; x++) {
      uint32_t p = b->bits[(size_t)y * b->w + x];
      unsigned char q[4] = { p >> 16, p >> 8, p, p >> 24 };
      fwrite (q, 1, 4, f);
    }
  if (fclose (f) == 0) rename (tmp, file);
  return 1;
}
