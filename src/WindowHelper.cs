using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraroBex {
    /* ==== Windows の呼び出し ==== */
    static class WindowHelper {
        /* デスクトップのアイコンの格子。読めなければ空（付箋は 240 × 240 になる） */
        public static Size IconGrid() { try { return SystemInformation.IconSpacingSize; } catch { return Size.Empty; } }
        [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("kernel32.dll")] static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);
        // Mono has no kernel32, so the call throws there and is skipped.
        public static void Trim() { try { SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1)); } catch { } }
    }
}
