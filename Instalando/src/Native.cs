/*
 * Declares the Win32 and DWM calls, constants and structures for finding top-level windows,
 * reading their position, style and corner attribute, and moving them in the Z order. It also adds
 * one helper that asks for the window just above a given one. The members share no state. Rect and
 * Ponto are laid out sequentially so user32 can fill them as RECT and POINT.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Instalando;

/// <summary>
/// Windows calls. Library names go without ".dll", which Windows resolves the same way.
/// </summary>
public static class Native
{
    /// <summary>
    /// Windows sends this message to have the window work out its client area inside the window
    /// rectangle.
    /// </summary>
    public const int WM_NCCALCSIZE = 0x0083;

    /// <summary>
    /// Index for GetWindowLong that returns the window's style bits.
    /// </summary>
    public const int GWL_STYLE = -16;

    /// <summary>
    /// DWM attribute for how the window's corners are rounded, read or written through the Dwm
    /// calls below as a 4-byte int.
    /// </summary>
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    /// <summary>
    /// SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE are ORed into SetWindowPos's flags so that it
    /// ignores the size and position arguments and leaves activation as it is.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;

    public const uint SWP_NOMOVE = 0x0002;

    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// GetWindow command for the window above in the Z order, used by LogoAcimaDe.
    /// </summary>
    public const uint GW_HWNDPREV = 3;

    /// <summary>
    /// Passed as depoisDe to SetWindowPos, this puts the window above every window that is not
    /// topmost.
    /// </summary>
    public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    public delegate bool EnumWindowsProc(IntPtr janela, IntPtr parametro);

    /// <summary>
    /// Fields run Left, Top, Right, Bottom as in RECT. ToRectangle turns 100,100,500,700 into a 400
    /// by 600 rectangle at 100,100.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    /// <summary>
    /// POINT, which ClientToScreen changes in place from client to screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Ponto
    {
        public int X;
        public int Y;
    }

    [DllImport("user32")]
    public static extern bool IsWindow(IntPtr janela);

    [DllImport("user32")]
    public static extern bool IsWindowVisible(IntPtr janela);

    [DllImport("user32")]
    public static extern bool EnumWindows(EnumWindowsProc visita, IntPtr parametro);

    [DllImport("user32")]
    public static extern uint GetWindowThreadProcessId(IntPtr janela, out uint pid);

    [DllImport("user32")]
    public static extern IntPtr GetWindow(IntPtr janela, uint comando);

    [DllImport("user32")]
    public static extern bool SetWindowPos(IntPtr janela, IntPtr depoisDe, int x, int y, int largura, int altura, uint flags);

    [DllImport("user32")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32")]
    public static extern bool SetForegroundWindow(IntPtr janela);

    [DllImport("user32")]
    public static extern bool AllowSetForegroundWindow(int pid);

    [DllImport("user32")]
    public static extern bool GetWindowRect(IntPtr janela, out Rect area);

    [DllImport("user32")]
    public static extern bool GetClientRect(IntPtr janela, out Rect area);

    [DllImport("user32")]
    public static extern bool ClientToScreen(IntPtr janela, ref Ponto ponto);

    /// <summary>
    /// GetWindowLongW returns a 32-bit value, which is enough for style bits.
    /// </summary>
    [DllImport("user32", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(IntPtr janela, int indice);

    [DllImport("user32")]
    public static extern uint GetDpiForSystem();

    /// <summary>
    /// Both Dwm calls return an HRESULT, negative on failure, and take tamanho as the int's size,
    /// 4.
    /// </summary>
    [DllImport("dwmapi")]
    public static extern int DwmGetWindowAttribute(IntPtr janela, int atributo, out int valor, int tamanho);

    [DllImport("dwmapi")]
    public static extern int DwmSetWindowAttribute(IntPtr janela, int atributo, ref int valor, int tamanho);

    /// <summary>
    /// The window just above janela in the Z order; IntPtr.Zero (HWND_TOP) when none.
    /// </summary>
    public static IntPtr LogoAcimaDe(IntPtr janela) => GetWindow(janela, GW_HWNDPREV);
}
