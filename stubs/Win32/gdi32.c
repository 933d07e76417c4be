/* gdi32.c - a plain stand-in of the Windows gdi32.dll for running on Linux, not the real thing.
   Only the imported functions; made-up handles (win32.h); a DIB section really holds its
   pixels, but nothing is ever drawn. */
#include "win32.h"

static Gdi stock_bmp = { .tag = BMP, .w = 1, .h = 1 }, stock_font = { .tag = FONT, .h = 16 };

static Gdi *make (int tag) { Gdi *g = calloc (1, sizeof *g); g->tag = tag; return g; }

H CreateCompatibleDC (H dc)
{
  Gdi *g = make (DC);
  g->bmp = &stock_bmp; g->font = &stock_font;
  return (H)g;
}

BOOL DeleteDC (H dc) { Gdi *g = obj (dc, DC); if (g) g->tag = 0; free (g); return g != 0; }

typedef struct { int32_t size, w, h; } BITMAPINFOHEADER;   /* the fields used */

H CreateDIBSection (H dc, const BITMAPINFOHEADER *bi, uint32_t usage, void **bits, H sec, uint32_t off)
{
  Gdi *g;
  if (bi->w < 1 || !bi->h) return (H)(*bits = 0);
  g = make (BMP);
  g->w = bi->w; g->h = abs (bi->h);
  *bits = g->bits = calloc ((size_t)g->w * g->h, 4);
  return (H)g;
}

/* Returns what the DC had before in the same slot (bitmap or font). */
H SelectObject (H dc, H o)
{
  Gdi *d = obj (dc, DC), *g = (Gdi *)o, **slot, *old;
  if (!d || !g) return 0;
  if (g->tag == RGN) return 2;   /* SIMPLEREGION */
  slot = g->tag == BMP ? &d->bmp : g->tag == FONT ? &d->font : 0;
  if (!slot) return 0;
  old = *slot; *slot = g;
  return (H)old;
}

BOOL DeleteObject (H o)
{
  Gdi *g = (Gdi *)o;
  if (!g || g->tag < BMP || g->tag > RGN) return 0;
  if (g != &stock_bmp && g != &stock_font) { g->tag = 0; free (g->bits); free (g); }
  return 1;
}

int SetBkMode (H dc, int mode) { return 2; }           /* the old mode: OPAQUE */
uint32_t SetTextColor (H dc, uint32_t c) { return 0; }  /* the old colour: black */

H CreateFontW (int h, int w, int esc, int orient, int weight, uint32_t italic, uint32_t underline,
               uint32_t strike, uint32_t charset, uint32_t outPrec, uint32_t clipPrec, uint32_t quality,
               uint32_t pitch, const uint16_t *face)
{
  Gdi *g = make (FONT);
  g->h = h ? abs (h) : 16;
  return (H)g;
}

H CreateRectRgn (int l, int t, int r, int b) { return (H)make (RGN); }

int CombineRgn (H dst, H a, H b, int mode) { return obj (dst, RGN) ? 3 : 0; }   /* COMPLEXREGION or ERROR */
