using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Bridge.Kit.Storage;

namespace Bridge.Games;

// The in-game overlay: FPS (with avg), CPU, GPU, RAM and optional temperatures
// at a corner of the screen over the running game. A topmost, transparent,
// click-through layered window, drawn with UpdateLayeredWindow. It repaints
// twice a second and watches the foreground process: alt-tab away and it hides,
// alt-tab back and it returns.
internal sealed class Overlay : IDisposable
{
  // BRIDGE_OVERLAY_TEST=1 paints without any game running.
  static readonly bool Always = Environment.GetEnvironmentVariable ("BRIDGE_OVERLAY_TEST") == "1";
  readonly Running _running;
  readonly Func<float> _scale;
  readonly Counters _counters = new ();
  readonly Fps      _fps      = new ();
  readonly Timer    _timer;
  public Func<string, JsonElement?>?             Setting { get; set; }
  public Func<(double? Cpu, double? Gpu)>?       Temps { get; set; }
  public Func<bool>?                             StandDown { get; set; } // a controller session owns the screen: no overlay on top of it
  public string  Corner { get; set; } = "top-right";
  HashSet<string> _shows = new HashSet<string> { "cpu", "gpu", "ram" };
  nint      _hwnd;
  bool      _shown, _glassOn;
  bool      _glass = true;
  WndProc?  _proc;   // held as a field: the wndproc pointer Windows calls back through must outlive every message the window gets

  const string CLASS = "BridgeGameOverlay";

  public Overlay (Running running, Func<float> scale)
  {
    _running = running;
    _scale   = scale;
    var w = new Thread (Loop) { IsBackground = true, Name = "game overlay" };
    // The window and its message loop live on this dedicated STA thread; the window only goes away
    // through messages pumped here.
    w.TrySetApartmentState (ApartmentState.STA);
    w.Start ();
    // The first tick waits a second and then one comes every 500 ms on a thread-pool thread, not
    // on the window thread, so _hwnd can still be 0 while Loop is starting up.
    _timer = new Timer (_ => Tick (), null, 1000, 500);
  }

  // A boolean setting; anything that is not true or false reads as the fallback.
  bool Flag (string key, bool fallback)
    => Setting?.Invoke (key) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean () : fallback;

  void Loop ()
  {
    var instance = GetModuleHandleW (null);
    // Every message goes to the default handling, which is enough for a window that never paints
    // itself; once the window is destroyed the quit message ends the loop below.
    _proc = (h, m, w, l) => { if (m == WM_DESTROY) PostQuitMessage (0); return DefWindowProcW (h, m, w, l); };
    // The wndproc only ends the loop; drawing is UpdateLayeredWindow's job. WS_POPUP,
    // owned by nothing, so it stays above the desktop alone.
    var cls = new WNDCLASSEXW
    {
      cbSize        = (uint)Marshal.SizeOf<WNDCLASSEXW> (),
      lpfnWndProc   = Marshal.GetFunctionPointerForDelegate (_proc),
      hInstance     = instance,
      lpszClassName = CLASS
    };
    RegisterClassExW (ref cls);
    _hwnd = CreateWindowExW (WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW
                             | WS_EX_NOACTIVATE | WS_EX_TOPMOST,
                             CLASS, "Bridge game overlay", WS_POPUP, 0, 0, 10, 10, 0, 0, instance, 0);
    // WS_EX_TOOLWINDOW keeps it out of alt-tab; WS_EX_NOACTIVATE keeps a click
    // through (it is click-through anyway) from moving focus. Layered +
    // transparent: the drawing is all the window presents.
    while (GetMessageW (out var msg, 0, 0, 0) > 0)
    {
      TranslateMessage (ref msg);
      DispatchMessageW (ref msg);
    }
  }

  void Tick ()
  {
    try
    {
      // The counters are read before the window check, so the rate counters collect at the same
      // steady interval even before the window exists.
      var stats = _counters.Read ();
      if (_hwnd == 0) return;
      GetWindowThreadProcessId (GetForegroundWindow (), out var foreground);
      // Settings are read again on every tick, so a change takes effect within half a second
      // without a restart.
      if (Setting is { } setting)
      {
        Corner   = setting ("overlayCorner") is { ValueKind: JsonValueKind.String } cv ? cv.GetString () ?? "top-right" : "top-right";
        // On by default.
        _glass   = Flag ("overlayGlass", true);
        // A non-string entry in the array becomes an empty key and matches no metric.
        _shows   = setting ("overlayShows") is { ValueKind: JsonValueKind.Array } sv
                 ? [.. sv.EnumerateArray ().Select (x => x.GetString () ?? "")]
                 : ["cpu", "gpu", "ram"];
      }
      // StandDown wins over everything, even the test switch; otherwise the strip needs the
      // overlay flag on, at least one metric chosen and a foreground process that _running owns.
      var show = StandDown?.Invoke () != true
                 && (Always || (Flag ("overlay", true) && _shows.Count > 0
                                && foreground != 0 && _running.Owns ((int)foreground)));
      // The FPS reader follows the same game, and only while FPS is shown.
      _fps.Follow (show && _shows.Contains ("fps") && foreground != 0 ? (int)foreground : 0);
      // ShowWindow is called only when the state changes, not on every hidden tick.
      if (!show) { if (_shown) { ShowWindow (_hwnd, SW_HIDE); _shown = false; } return; }
      double? ct = null, gt = null;
      if (_shows.Contains ("temps") && Temps is { } temps)
      {
        var t = temps ();
        (ct, gt) = (t.Cpu, t.Gpu);
      }
      // The strip is drawn before it is shown, so it never appears with stale or empty contents.
      Draw (stats, _fps.Current, _fps.Average, ct, gt);
      if (!_shown) { ShowWindow (_hwnd, SW_SHOWNOACTIVATE); _shown = true; }
    }
    catch (Exception ex) { Log.Warn ("overlay: " + ex.Message); }
  }

  // The strip's look: glass when on. SetWindowCompositionAttribute is an
  // undocumented user32 export, so the failure is caught and logged and the
  // strip stays solid.
  void Glass (int w, int h, int r)
  {
    // This returns early when neither the glass state nor the size has changed, so the region and
    // accent are not rebuilt every frame.
    if (_glass == _glassOn && _glassSize == (w, h)) return;
    // The size is recorded before the calls, so a failure is not retried on every frame at the
    // same size.
    _glassSize = (w, h);
    try
    {
      // A window region clips the acrylic too: the rounded corners come from it.
      SetWindowRgn (_hwnd, _glass ? RoundRegion (w, h, r) : 0, true);
      var policy = new ACCENT_POLICY { AccentState = _glass ? ACCENT_ENABLE_ACRYLICBLURBEHIND : ACCENT_DISABLED };
      var size = Marshal.SizeOf<ACCENT_POLICY> ();
      var ptr  = Marshal.AllocHGlobal (size);
      try
      {
        Marshal.StructureToPtr (policy, ptr, false);
        var data = new WINDOWCOMPOSITIONATTRIBDATA { Attrib = WCA_ACCENT_POLICY, pvData = ptr, cbData = size };
        if (!SetWindowCompositionAttribute (_hwnd, ref data))
          Log.Warn ("overlay: Windows didn't take the glass; the frame stays solid");
      }
      finally { Marshal.FreeHGlobal (ptr); }
      // The state is recorded even when Windows refuses the accent, so the refusal is logged once
      // rather than twice a second.
      _glassOn = _glass;
    }
    catch (Exception ex) { Log.Warn ("overlay glass: " + ex.Message); _glassOn = _glass; }
  }

  // A rectangle with rounded corners of radius r, built a row at a time.
  // SetWindowRgn takes ownership of the region, so it is built per size.
  static nint RoundRegion (int w, int h, int r)
  {
    // This is the full-width middle band; the rounded top and bottom r rows are added below one
    // row at a time.
    var full = CreateRectRgn (0, r, w, h - r);
    for (var y = 0; y < r; y++)
    {
      var dy = r - (y + 0.5);
      // Each row is inset by the gap between the edge and the circle at the row's centre. With r =
      // 14: row 0 has dy = 13.5 and sqrt(196 - 182.25) ≈ 3.71, so 14 - 3.71 - 0.5 ≈ 9.79 gives dx
      // = 10; row 13 has dy = 0.5 and rounds to dx = 0.
      var dx = (int)Math.Ceiling (r - Math.Sqrt (Math.Max (0, (double)r * r - dy * dy)) - 0.5);
      dx = Math.Clamp (dx, 0, r);
      // Each top row y is mirrored by the bottom row h - 1 - y.
      foreach (var ry in new[] { y, h - 1 - y })
      {
        var slice = CreateRectRgn (dx, ry, w - dx, ry + 1);
        CombineRgn (full, full, slice, RGN_OR);
        // CombineRgn copies the slice into full, so the slice can be deleted right away.
        DeleteObject (slice);
      }
    }
    return full;
  }

  // One row per metric, the title on the left and the value on the right,
  // drawn into a 32-bit DIB and handed to UpdateLayeredWindow.
  void Draw ((double Cpu, double Gpu, double Ram) s, double? fps, double? avg, double? cpuTemp, double? gpuTemp)
  {
    float k = _scale ();
    // Design sizes are in 96-dpi units. At a scale of 1.5, px(14) = 21.
    int px (double v) => (int)Math.Round (v * k);
    var metrics = new (string Key, string Title, string Value) []
    {
      ("fps", "FPS",    fps is {} f    ? $"{f:0}" : ""),
      ("avg", "AVG",    fps is {} && avg is {} a ? $"{a:0}" : ""),
      ("cpu", "CPU",    $"{s.Cpu:0}%{cn (cpuTemp)}"),
      ("gpu", "GPU",    $"{s.Gpu:0}%{cn (gpuTemp)}"),
      ("ram", "RAM",    $"{s.Ram:0}%")
    };
    // A metric with an empty value is dropped, so FPS and AVG vanish until there is a frame-rate
    // reading, and AVG never shows without FPS.
    var rows = metrics.Where (x => (Always || _shows.Contains (x.Key)) && x.Value != "")
                      .Select (x => (x.Title, x.Value)).ToArray ();
    // With nothing to show, the previous frame stays on screen.
    if (rows.Length == 0) return;
    bool twoLine = cpuTemp is not null || gpuTemp is not null;   // a temperature widens the strip
    int w   = px (twoLine ? 150 : 116);   // room for "100% 99°"
    int rh  = px (24);
    int pad = px (14);
    // At scale 1 with three rows, h = 28 + 72 = 100.
    int h   = pad * 2 + rows.Length * rh;
    int r   = px (14);                      // the corner radius
    int mg  = px (24);
    var mon = MonitorRect (GetForegroundWindow ());
    // Any corner not ending in "left" goes right, and any corner not starting with "bottom" goes
    // top, so an unknown value lands top-right.
    int x   = Corner.EndsWith ("left") ? mon.Left + mg : mon.Right - mg - w;
    int y   = Corner.StartsWith ("bottom") ? mon.Bottom - mg - h : mon.Top + mg;
    // A negative height gives a top-down DIB: row 0 is the top, so pixel (x, y) sits at index y *
    // w + x.
    var bi = new BITMAPINFO { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
    var hdc = GetDC (0);
    var memDc = CreateCompatibleDC (hdc);
    var dib = CreateDIBSection (memDc, ref bi, 0, out var bits, 0, 0);
    var oldBmp = SelectObject (memDc, dib);
    try
    {
      // Background #2c3442, opaque; GDI draws the text over it.
      var px32 = new int[w * h];
      // This is alpha ff with red 44, green 52 and blue 66, the reference colour the opacity pass
      // below measures the text against.
      for (var i = 0; i < px32.Length; i++) px32[i] = unchecked ((int)0xff2c3442);
      Marshal.Copy (px32, 0, bits, px32.Length);
      SetBkMode (memDc, TRANSPARENT);
      var small = CreateFontW (-px (11), 0, 0, 0, FW_BOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, ANTIALIASED_QUALITY, 0, "Segoe UI");
      var big   = CreateFontW (-px (13), 0, 0, 0, FW_BOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, ANTIALIASED_QUALITY, 0, "Cascadia Mono");
      var oldFont = SelectObject (memDc, small);
      for (var i = 0; i < rows.Length; i++)
      {
        var ty = pad + i * rh;
        var rc = new RECT { Left = pad, Top = ty, Right = w - pad, Bottom = ty + rh };
        SelectObject (memDc, small);
        // A COLORREF is 0x00BBGGRR, not RGB order.
        SetTextColor (memDc, 0x00d8d0c8);                           // title grey
        DrawTextW (memDc, rows[i].Title, -1, ref rc, DT_LEFT | DT_VCENTER | DT_SINGLELINE);
        SelectObject (memDc, big);
        SetTextColor (memDc, 0x00ffffff);                           // value: white
        DrawTextW (memDc, rows[i].Value, -1, ref rc, DT_RIGHT | DT_VCENTER | DT_SINGLELINE);
      }
      SelectObject (memDc, oldFont);
      DeleteObject (small);
      DeleteObject (big);
      // GDI leaves alpha 0; convert to premultiplied with the panel fill and a
      // lighter ring along the edge. The acrylic glass shows through at the
      // fill's alpha (0.5 with glass, 0.94 solid).
      Marshal.Copy (bits, px32, 0, px32.Length);
      // With glass on, the panel is half transparent so the blur shows through; solid is nearly
      // opaque.
      var fill = _glass ? 0.5 : 0.94;
      for (var py = 0; py < h; py++)
      for (var px_ = 0; px_ < w; px_++)
      {
        // The fill is the rectangle rounded to r: a corner pixel takes only
        // its coverage of the quarter-disc.
        var cx0 = Math.Clamp (px_ + 0.5, r, w - r);
        var cy0 = Math.Clamp (py + 0.5, r, h - r);
        var dd  = Math.Sqrt ((px_ + 0.5 - cx0) * (px_ + 0.5 - cx0) + (py + 0.5 - cy0) * (py + 0.5 - cy0));
        // This is antialiased coverage: a pixel whose centre is exactly r from the corner's centre
        // gets 0.5, and one 0.5 closer gets 1.
        var cover = Math.Clamp (r - dd + 0.5, 0, 1);
        var c   = px32[py * w + px_];
        var rr0 = (c >> 16) & 0xff;
        var gg  = (c >> 8) & 0xff;
        var bb  = c & 0xff;
        // Pixels away from the background colour (the text) get more opacity.
        var dim = Math.Clamp ((Math.Abs (rr0 - 44) + Math.Abs (gg - 52) + Math.Abs (bb - 66)) / 300.0, 0, 1);
        // Text pushes alpha from the fill up to 1, and coverage then cuts it at the rounded edge.
        var m0  = cover * (fill + (1 - fill) * dim);
        // This ring peaks about half a pixel inside the rounded edge and fades over about 1.5 px.
        // Because of the dd > 0 test, it lights only the corner arcs, not the straight sides.
        var lum = Math.Clamp (1.5 - Math.Abs (r - dd - 0.5), 0, 1) * (dd > 0 ? 1 : 0);
        var br  = c;
        double rr = (br >> 16) & 0xff, gr = (br >> 8) & 0xff, b2 = br & 0xff;
        // The ring lightens each channel by at most 12% of its distance to white.
        rr += (255 - rr) * lum * 0.12;
        gr += (255 - gr) * lum * 0.12;
        b2 += (255 - b2) * lum * 0.12;
        // The colour channels are multiplied by alpha, because AC_SRC_ALPHA with ULW_ALPHA expects
        // premultiplied pixels.
        px32[py * w + px_] = ((int)(m0 * 255) << 24) | ((int)(rr * m0) << 16) | ((int)(gr * m0) << 8) | (int)(b2 * m0);
      }
      Marshal.Copy (px32, 0, bits, px32.Length);
      var dst = new POINT { X = x, Y = y };
      var sz  = new SIZE { cx = w, cy = h };
      var src = new POINT { X = 0, Y = 0 };
      var blend = new BLENDFUNCTION { BlendOp = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
      // The screen DC and the source DC must stay valid until this call; they are released only in
      // the finally below.
      UpdateLayeredWindow (_hwnd, hdc, ref dst, ref sz, memDc, ref src, 0, ref blend, ULW_ALPHA);
      // The glass is applied after the first layered update, with the same size and radius as the
      // pixels.
      Glass (w, h, r);
      // Re-asserted on every frame, not once: a window that goes fullscreen
      // later would otherwise keep covering it.
      SetWindowPos (_hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTMOVESIZE);
    }
    finally
    {
      // The original bitmap goes back into the DC before the DIB is deleted, because a selected
      // bitmap cannot be freed.
      SelectObject (memDc, oldBmp);
      DeleteObject (dib);
      DeleteDC (memDc);
      ReleaseDC (0, hdc);
    }
  }

  // The temperature after the percentage, " 85°"; nothing without a reading.
  internal static string cn (double? t) => t is { } v ? $" {v:0}°" : "";

  static RECT MonitorRect (nint hwnd)
  {
    // 40 bytes: the cbSize int, two 16-byte RECTs and dwFlags.
    var info = new MONITORINFO { cbSize = 40 };
    // Flag 2 picks the nearest monitor, so a foreground window with no monitor still yields one.
    GetMonitorInfoW (MonitorFromWindow (hwnd, 2), ref info);
    return info.rcMonitor;
  }

  public void Dispose ()
  {
    // The timer is stopped first, so no tick starts drawing while the rest is torn down.
    _timer.Dispose ();
    // The close is posted rather than done here, because the window belongs to the loop thread.
    if (_hwnd != 0) PostMessageW (_hwnd, WM_CLOSE, 0, 0);
    _counters.Dispose ();
    _fps.Dispose ();
  }

  // The numbers: CPU and RAM system-wide, the GPU as the busiest adapter with
  // its engine instances summed. PDH is the perfmon data underneath.
  const  uint   PDH_FMT_DOUBLE = 0x00000200;
  sealed class Counters : IDisposable
  {
    nint _q, _cpu, _gpu;
    public Counters ()
    {
      // If the query does not open, _q stays 0, and CPU and GPU read as 0 from then on.
      if (PdhOpenQueryW (null, 0, out _q) != 0) return;
      // English names: the localized-name entry point returns the OS locale's names.
      PdhAddEnglishCounterW (_q, @"\Processor Information(_Total)\% Processor Utility", 0, out _cpu);
      PdhAddEnglishCounterW (_q, @"\GPU Engine(*engtype_3D)\Utilization Percentage", 0, out _gpu);
      // This priming collect makes the first Read, one second later, already have a pair to
      // compute rates from.
      PdhCollectQueryData (_q);   // rates need two collects: the first reads nothing
    }

    public (double Cpu, double Gpu, double Ram) Read ()
    {
      // A failed collect or format shows as 0% rather than a blank.
      var cpu = 0.0;
      var gpu = 0.0;
      // The counters only when the query opened and this collect succeeded.
      if (_q != 0 && PdhCollectQueryData (_q) == 0)
      {
        // Counters can read above 100: clamp them to a percentage.
        if (PdhGetFormattedCounterValue (_cpu, PDH_FMT_DOUBLE, 0, out var cv) == 0) cpu = Math.Min (100, cv.Double);
        gpu = Gpu ();
      }
      // 64 bytes: two uints and seven ulongs.
      var mem = new MEMORYSTATUSEX { dwLength = 64 };
      GlobalMemoryStatusEx (ref mem);
      // dwMemoryLoad is already a whole percentage.
      return (cpu, gpu, mem.dwMemoryLoad);
    }

    // Every engine instance of the same adapter summed into one figure, the
    // busiest adapter wins, capped at 100.
    double Gpu ()
    {
      uint size = 0, count = 0;
      // The first call, with no buffer, answers PDH_MORE_DATA and the size needed.
      if (PdhGetFormattedCounterArrayW (_gpu, PDH_FMT_DOUBLE, ref size, ref count, 0) != unchecked ((int)0x800007D2)
          || size == 0) return 0;
      var buf = Marshal.AllocHGlobal ((int)size);
      try
      {
        // The buffer comes from the first call; if the instance set grows in between, this call
        // fails and the tick shows 0.
        if (PdhGetFormattedCounterArrayW (_gpu, PDH_FMT_DOUBLE, ref size, ref count, buf) != 0) return 0;
        // Instance names are pid_N_luid_0x..._engine_...: sum per adapter (the luid), max across.
        var item = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM> ();
        var perAdapter = new Dictionary<string, double> ();
        // Casting to long keeps the loop bound unsigned-safe.
        for (var i = 0; i < (long)count; i++)
        {
          var ci   = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM> (buf + i * item);
          var name = Marshal.PtrToStringUni (ci.szName) ?? "";
          var luidAt = name.IndexOf ("_luid_", StringComparison.Ordinal);
          // An instance with no "_luid_" is its own group.
          var key  = luidAt >= 0 ? name.Substring (luidAt) : name;
          perAdapter[key] = (perAdapter.TryGetValue (key, out var prev) ? prev : 0) + ci.Value.Double;
        }
        // With two adapters at 40 and 70, the strip shows 70, not 110.
        return perAdapter.Count == 0 ? 0 : Math.Min (100, perAdapter.Values.Max ());
      }
      finally { Marshal.FreeHGlobal (buf); }
    }

    /// <summary>
    /// _q is zeroed so a second Dispose does nothing.
    /// </summary>
    public void Dispose () { if (_q != 0) PdhCloseQuery (_q); _q = 0; }
  }

  // --- P/Invoke ---
  const uint WS_POPUP = 0x80000000, WS_EX_LAYERED = 0x00080000, WS_EX_TRANSPARENT = 0x00000020,
             WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x00000008;
  const int  SW_HIDE = 0, SW_SHOWNOACTIVATE = 4;
  const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
  const uint ULW_ALPHA = 2;
  [DllImport ("gdi32.dll")] static extern nint CreateRectRgn (int l, int t, int r, int b);
  [DllImport ("gdi32.dll")] static extern int CombineRgn (nint dst, nint a, nint b, int mode);
  const int RGN_OR = 2;
  const int WCA_ACCENT_POLICY = 19, ACCENT_DISABLED = 0, ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;

  [StructLayout (LayoutKind.Sequential)]
  struct ACCENT_POLICY
  {
    public int AccentState, AccentFlags, GradientColor, AnimationId;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct WINDOWCOMPOSITIONATTRIBDATA
  {
    public int Attrib;
    public nint pvData;
    public int cbData;
  }

  [DllImport ("user32.dll")] static extern bool SetWindowCompositionAttribute (nint hwnd, ref WINDOWCOMPOSITIONATTRIBDATA data);
  [DllImport ("user32.dll")] static extern int SetWindowRgn (nint hwnd, nint rgn, bool redraw);
  const int DT_LEFT = 0, DT_RIGHT = 2, DT_VCENTER = 4, DT_SINGLELINE = 32;
  const int FW_BOLD = 700, DEFAULT_CHARSET = 1, TRANSPARENT = 1, ANTIALIASED_QUALITY = 4;
  (int W, int H) _glassSize;
  const int WM_CLOSE = 0x0010, WM_DESTROY = 0x0002;
  static readonly nint HWND_TOPMOST = -1;
  const uint SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOACTMOVESIZE = SWP_NOMOVE | SWP_NOSIZE | 0x10;

  [StructLayout (LayoutKind.Sequential)]
  struct POINT
  {
    public int X, Y;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct SIZE
  {
    public int cx, cy;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct RECT
  {
    public int Left, Top, Right, Bottom;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct BLENDFUNCTION
  {
    public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct BITMAPINFO
  {
    public int biSize, biWidth, biHeight;
    public short biPlanes, biBitCount;
    public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    /// <summary>
    /// This is room for the one-entry colour table BITMAPINFO ends with; 32-bit pixels do not use
    /// it.
    /// </summary>
    public int colors;
  }

  [StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct WNDCLASSEXW
  {
    public uint cbSize, style;
    public nint lpfnWndProc;
    public int cbClsExtra, cbWndExtra;
    public nint hInstance, hIcon, hCursor, hbrBackground;
    public string? lpszMenuName, lpszClassName;
    public nint hIconSm;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct MSG
  {
    public nint hwnd;
    public uint message;
    public nint wParam, lParam;
    public uint time;
    public POINT pt;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct MEMORYSTATUSEX
  {
    public uint dwLength, dwMemoryLoad;
    public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual,
                 ullAvailVirtual, ullAvailExtendedVirtual;
  }

  [StructLayout (LayoutKind.Sequential)]
  struct PDH_FMT_COUNTERVALUE_ITEM
  {
    public nint szName;   // PWSTR
    public PDH_FMT_COUNTERVALUE Value;
  }

  [StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct MONITORINFO
  {
    public int cbSize;
    public RECT rcMonitor, rcWork;
    public uint dwFlags;
  }

  [StructLayout (LayoutKind.Explicit)]
  struct PDH_FMT_COUNTERVALUE
  {
    /// <summary>
    /// The double sits at offset 8, aligned after the 4-byte status and padding, to match the
    /// native union layout.
    /// </summary>
    [FieldOffset (0)]
    public uint CStatus;

    [FieldOffset (8)]
    public double Double;
  }

  delegate nint WndProc (nint h, uint m, nint w, nint l);

  [DllImport ("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern ushort RegisterClassExW (ref WNDCLASSEXW wc);

  [DllImport ("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  static extern nint CreateWindowExW (uint ex, string cls, string name, uint style, int x, int y, int w,
                                      int h, nint parent, nint menu, nint inst, nint param);

  [DllImport ("user32.dll")] static extern nint DefWindowProcW (nint h, uint m, nint w, nint l);
  [DllImport ("user32.dll")] static extern int GetMessageW (out MSG m, nint h, uint min, uint max);
  [DllImport ("user32.dll")] static extern bool TranslateMessage (ref MSG m);
  [DllImport ("user32.dll")] static extern nint DispatchMessageW (ref MSG m);
  [DllImport ("user32.dll")] static extern bool PostMessageW (nint h, uint m, nint w, nint l);
  [DllImport ("user32.dll")] static extern void PostQuitMessage (int code);
  [DllImport ("user32.dll")] static extern bool ShowWindow (nint h, int cmd);
  [DllImport ("user32.dll")] static extern bool SetWindowPos (nint h, nint after, int x, int y, int cx, int cy, uint flags);
  [DllImport ("user32.dll")] static extern nint GetForegroundWindow ();
  [DllImport ("user32.dll")] static extern uint GetWindowThreadProcessId (nint h, out uint pid);
  [DllImport ("user32.dll")] static extern nint MonitorFromWindow (nint h, uint flags);
  [DllImport ("user32.dll")] static extern bool GetMonitorInfoW (nint m, ref MONITORINFO mi);
  [DllImport ("user32.dll")] static extern nint GetDC (nint h);
  [DllImport ("user32.dll")] static extern int ReleaseDC (nint h, nint dc);
  [DllImport ("user32.dll", CharSet = CharSet.Unicode)]
  static extern int DrawTextW (nint dc, string text, int n, ref RECT r, int format);

  [DllImport ("user32.dll")]
  static extern bool UpdateLayeredWindow (nint h, nint dst, ref POINT pos, ref SIZE size, nint src,
                                          ref POINT srcPos, uint key, ref BLENDFUNCTION blend, uint flags);

  [DllImport ("gdi32.dll")] static extern nint CreateCompatibleDC (nint dc);
  [DllImport ("gdi32.dll")] static extern bool DeleteDC (nint dc);

  [DllImport ("gdi32.dll")]
  static extern nint CreateDIBSection (nint dc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section,
                                       uint offset);

  [DllImport ("gdi32.dll")] static extern nint SelectObject (nint dc, nint obj);
  [DllImport ("gdi32.dll")] static extern bool DeleteObject (nint obj);
  [DllImport ("gdi32.dll")] static extern int SetBkMode (nint dc, int mode);
  [DllImport ("gdi32.dll")] static extern uint SetTextColor (nint dc, uint color);

  [DllImport ("gdi32.dll", CharSet = CharSet.Unicode)]
  static extern nint CreateFontW (int h, int w, int esc, int orient, int weight, uint italic, uint underline,
                                  uint strike, uint charset, uint outPrec, uint clipPrec, uint quality,
                                  uint pitch, string face);

  [DllImport ("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern nint GetModuleHandleW (string? name);

  [DllImport ("kernel32.dll")] static extern bool GlobalMemoryStatusEx (ref MEMORYSTATUSEX m);

  [DllImport ("pdh.dll", CharSet = CharSet.Unicode)]
  static extern int PdhOpenQueryW (string? src, nint user, out nint q);

  [DllImport ("pdh.dll", CharSet = CharSet.Unicode)]
  static extern int PdhAddEnglishCounterW (nint q, string path, nint user, out nint c);

  [DllImport ("pdh.dll")] static extern int PdhCollectQueryData (nint q);

  [DllImport ("pdh.dll")]
  static extern int PdhGetFormattedCounterValue (nint c, uint fmt, nint type, out PDH_FMT_COUNTERVALUE v);

  [DllImport ("pdh.dll", CharSet = CharSet.Unicode)]
  static extern int PdhGetFormattedCounterArrayW (nint c, uint fmt, ref uint size, ref uint count, nint buf);

  [DllImport ("pdh.dll")] static extern int PdhCloseQuery (nint q);
}
