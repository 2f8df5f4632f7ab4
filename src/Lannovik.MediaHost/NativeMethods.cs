/*
 * Declares the Win32, Toolhelp, GDI, COM and Media Foundation entry points used through platform
 * invoke, along with sequential-layout structs whose field order and sizes must match the native
 * structures these calls read and fill. WindowClassEx carries a WndProc delegate that native code
 * calls back as the window procedure. GetMessage fills a NativeMessage, which TranslateMessage and
 * DispatchMessage then take by reference. Process32First and Process32Next fill a ProcessEntry32
 * from a snapshot handle. Calls marked SetLastError keep the native error code for
 * Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Lannovik.MediaHost {
    /// <summary>
    /// Window procedure signature; when stored in WindowClassEx it is marshaled as a function
    /// pointer, so the delegate instance must stay referenced from managed code while the class is
    /// registered, or the garbage collector may free it under native callers.
    /// </summary>
    internal delegate IntPtr WndProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePoint {
        internal int X;
        internal int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeSize {
        internal int Width;
        internal int Height;
    }

    /// <summary>
    /// Mirrors MSG field for field; UIntPtr and IntPtr keep wParam and lParam pointer-sized on both
    /// 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeMessage {
        internal IntPtr hwnd;
        internal uint message;
        internal UIntPtr wParam;
        internal IntPtr lParam;
        internal uint time;
        internal NativePoint pt;
    }

    /// <summary>
    /// Mirrors PAINTSTRUCT with its RECT flattened into four ints and its BOOLs as 4-byte ints;
    /// ByValArray keeps the 32 reserved bytes inline so the struct size matches what BeginPaint
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePaint {
        internal IntPtr hdc;
        internal int fErase;
        internal int left;
        internal int top;
        internal int right;
        internal int bottom;
        internal int fRestore;
        internal int fIncUpdate;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] internal byte[] rgbReserved;
    }

    /// <summary>
    /// Mirrors WNDCLASSEX; cbSize must be set to Marshal.SizeOf of this struct before
    /// RegisterClassEx, and Unicode strings match the W entry point chosen by the import's CharSet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WindowClassEx {
        internal uint cbSize;
        internal uint style;
        internal WndProc lpfnWndProc;
        internal int cbClsExtra;
        internal int cbWndExtra;
        internal IntPtr hInstance;
        internal IntPtr hIcon;
        internal IntPtr hCursor;
        internal IntPtr hbrBackground;
        internal string lpszMenuName;
        internal string lpszClassName;
        internal IntPtr hIconSm;
    }

    /// <summary>
    /// Mirrors PROCESSENTRY32W; Size must hold the struct size before Process32First, and ExeFile
    /// is an inline buffer of 260 UTF-16 characters, not a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ProcessEntry32 {
        internal uint Size;
        internal uint Usage;
        internal uint ProcessId;
        internal IntPtr DefaultHeapId;
        internal uint ModuleId;
        internal uint Threads;
        internal uint ParentProcessId;
        internal int PriorityClassBase;
        internal uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] internal string ExeFile;
    }

    internal static class NativeMethods {
        /// <summary>
        /// CreateToolhelp32Snapshot signals failure with this value (-1), not zero, so its result
        /// must be compared against this rather than IntPtr.Zero.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        /// <summary>
        /// With timerProc zero, each expiry posts WM_TIMER to the window's queue; the result is
        /// zero on failure.
        /// </summary>
        [DllImport("user32.dll")] internal static extern UIntPtr SetTimer(IntPtr window, UIntPtr id, uint elapse, IntPtr timerProc);
        [DllImport("user32.dll")] internal static extern bool KillTimer(IntPtr window, UIntPtr id);
        /// <summary>
        /// Declared as int because GetMessage returns -1 on error, 0 on WM_QUIT and non-zero
        /// otherwise, so a loop should continue only while the result is positive.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetMessage(out NativeMessage message, IntPtr window, uint filterMin, uint filterMax);
        [DllImport("user32.dll")] internal static extern bool TranslateMessage(ref NativeMessage message);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr DispatchMessage(ref NativeMessage message);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern bool PostMessage(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] internal static extern void PostQuitMessage(int exitCode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr DefWindowProc(IntPtr window, uint message, UIntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns the class atom, or zero on failure with the cause in the last Win32 error.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern ushort RegisterClassEx(ref WindowClassEx windowClass);
        /// <summary>
        /// className is an IntPtr so that an atom returned by RegisterClassEx can be passed in
        /// place of a string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern bool UnregisterClass(IntPtr className, IntPtr instance);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool DestroyWindow(IntPtr window);
        [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr window);
        /// <summary>
        /// The return value is the creating thread's id; the owning process id comes back through
        /// the out parameter.
        /// </summary>
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll", SetLastError = true)] internal static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr window, ref NativePoint point);
        [DllImport("user32.dll")] internal static extern bool ScreenToClient(IntPtr window, ref NativePoint point);
        /// <summary>
        /// Valid only while handling WM_PAINT, and each call must be matched by EndPaint with the
        /// same NativePaint.
        /// </summary>
        [DllImport("user32.dll")] internal static extern IntPtr BeginPaint(IntPtr window, out NativePaint paint);
        [DllImport("user32.dll")] internal static extern bool EndPaint(IntPtr window, ref NativePaint paint);
        /// <summary>
        /// cursorName is an IntPtr so that a predefined cursor id can be passed with a zero
        /// instance.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorName);

        /// <summary>
        /// Given the client end of a pipe, reports the process id of the process that created its
        /// server end.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint serverProcessId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr GetModuleHandle(string moduleName);
        /// <summary>
        /// The handle must be released with CloseHandle, and failure gives INVALID_HANDLE_VALUE.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);
        /// <summary>
        /// Called after Process32First with the same entry until it returns false at the end of the
        /// snapshot.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);
        [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Stock objects are owned by the system and need no deletion.
        /// </summary>
        [DllImport("gdi32.dll")] internal static extern IntPtr GetStockObject(int index);
        /// <summary>
        /// Frees whatever the PROPVARIANT holds and resets it to empty.
        /// </summary>
        [DllImport("ole32.dll")] internal static extern int PropVariantClear(ref PropVariant value);
        /// <summary>
        /// Must succeed before other Media Foundation calls; each successful call is balanced by
        /// MFShutdown.
        /// </summary>
        [DllImport("mfplat.dll")] internal static extern int MFStartup(uint version, uint flags);
        [DllImport("mfplat.dll")] internal static extern int MFShutdown();
        /// <summary>
        /// Returns an HRESULT instead of throwing; the callback is marshaled as a COM interface,
        /// and window is the window that receives the video output.
        /// </summary>
        [DllImport("mfplay.dll")]
        internal static extern int MFPCreateMediaPlayer([MarshalAs(UnmanagedType.LPWStr)] string url, bool startPlayback, uint options, IMFPMediaPlayerCallback callback, IntPtr window, out IMFPMediaPlayer player);
    }
}
