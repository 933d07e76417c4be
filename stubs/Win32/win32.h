/* win32.h - shared by the plain Linux stand-ins of the Windows DLLs (not the real thing).
   A GDI handle points to a small malloc'd Gdi struct with a tag; user32 reads gdi32's DCs. */
#include <stdint.h>
#include <stdlib.h>

typedef int BOOL;
typedef intptr_t H;
enum { DC = 0x47440001, BMP, FONT, RGN };
typedef struct Gdi {
  int tag, w, h;            /* a bitmap's size, a font's height */
  uint32_t *bits;           /* a bitmap's pixels */
  struct Gdi *bmp, *font;   /* what is selected into a DC */
} Gdi;

static inline Gdi *obj (H h, int tag) { Gdi *g = (Gdi *)h; return g && g->tag == tag ? g : 0; }
