/*
 * P/Invoke declarations and Win32 constants. The shell32 group runs SHBrowseForFolder and turns
 * the item ID list it returns into a path, and CoTaskMemFree releases that list. The user32 group
 * retitles, resizes, subclasses and raises windows. The clipboard and GlobalLock group reads
 * CF_TEXT data. Only BringWindowToFront contains code, and it combines the two private imports.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX.Forms
{
    /// <summary>
    /// Win32 declarations for BrowseForFolderDialog (SHBrowseForFolder and its window) and for
    /// MaskedBuffer.CaptureClipboard.
    /// </summary>
    static class WindowsAPI
    {
        /// <summary>
        /// uMsg value passed to BrowseCallbackProc once the folder dialog window exists and can be
        /// adjusted.
        /// </summary>
        public const int BFFM_INITIALIZED = 1;
        public const uint WM_DESTROY = 2;
        /// <summary>
        /// WM_SETICON takes ICON_SMALL or ICON_BIG in wParam to choose which window icon it
        /// replaces.
        /// </summary>
        public const uint WM_SETICON = 0x80;
        public const int ICON_SMALL = 0;
        public const int ICON_BIG = 1;
        /// <summary>
        /// Negative indexes for Get/SetWindowLongPtr: -4 selects the window procedure and -20 the
        /// extended style. WS_EX_APPWINDOW in that style gives a window a taskbar button.
        /// </summary>
        public const int GWL_WNDPROC = -4;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_APPWINDOW = 0x40000;
        public const uint CF_TEXT = 1;
        const int SW_SHOW = 5;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Called by SHBrowseForFolder with the dialog's own window handle; lpData receives
        /// BROWSEINFO.lParam.
        /// </summary>
        public delegate int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData);

        /// <summary>
        /// Field order matches the native BROWSEINFOW, and the Unicode charset marshals lpszTitle
        /// as a wide string for SHBrowseForFolderW. The delegate in lpfn must stay referenced while
        /// the dialog is open.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            /// <summary>
            /// Must point to a buffer of at least MAX_PATH characters, into which the shell writes
            /// the selected item's display name.
            /// </summary>
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO lpbi);
        /// <summary>
        /// The StringBuilder needs room for MAX_PATH characters. The call returns false when the
        /// item is not a file system folder.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder pszPath);
        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr pv);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        /// <summary>
        /// With GWL_WNDPROC, these replace and read a window's procedure; CallWindowProc passes
        /// messages on to the saved previous procedure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Reading order: OpenClipboard, check CF_TEXT, then GetClipboardData for a global handle.
        /// GlobalLock maps that handle to ANSI text, and GlobalUnlock and CloseClipboard follow.
        /// The handle stays owned by the clipboard.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll")]
        public static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")]
        public static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();
        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        /// <summary>
        /// Shows the window and makes it the foreground window.
        /// </summary>
        public static void BringWindowToFront(IntPtr hwnd)
        {
            // SW_SHOW shows the window at its current size and position. Windows may refuse
            // SetForegroundWindow when the calling process is not in the foreground.
            ShowWindow(hwnd, SW_SHOW);
            SetForegroundWindow(hwnd);
        }
    }
}
