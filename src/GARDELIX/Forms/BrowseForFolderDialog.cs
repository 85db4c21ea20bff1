/*
 * Shows the shell folder picker rooted at the computer's drives, preselects a starting folder and
 * returns the chosen file-system path. ShowDialog fills a BROWSEINFO whose callback,
 * BrowseCallbackProc, sets the caption on initialization, posts the preselection and subclasses
 * the dialog window with MessageReceived. Each time the window is activated, MessageReceived
 * centres it on the primary screen and sets its icons. When the window is destroyed,
 * MessageReceived restores the saved window procedure. The static callbacks reach the dialog only
 * through static fields, so they see the most recently constructed instance and its icon handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    class BrowseForFolderDialog
    {
        string initialDir;
        string strTitle;
        string strText;
        static readonly Int32 MAX_PATH = 260;
        string selectedPath;
        /// <summary>
        /// Set by every constructor; the static callback reads the caption from here, so it uses
        /// the title of the dialog built last.
        /// </summary>
        static BrowseForFolderDialog instance;
        /// <summary>
        /// Static so MessageReceived can set the icon without an instance; it stays valid only
        /// until ShowDialog disposes the icon.
        /// </summary>
        static IntPtr hIcon;
        System.Drawing.Icon icon;

        const uint WM_ACTIVATE = 6;
        const uint BFFM_SETSELECTIONW = 1127;
        const int BFFM_SELCHANGED = 2;
        const int CSIDL_DRIVES = 17;

        public BrowseForFolderDialog(String initialDir, String strTitle = "Выберите каталог", String strText = "Выберите или укажите каталог")
        {
            this.initialDir = initialDir;
            this.strTitle = strTitle;
            this.strText = strText;
            // Takes the icon associated with the running executable, so the dialog shows the
            // application's own icon in its title bar and taskbar button.
            icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            hIcon = icon.Handle;
            instance = this;
        }

        //неважно, чего тут делать, но окно без этого будет лежать в 0,0 на экране ))))
        static IntPtr MessageReceived(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            switch (uMsg)
            {
                case WindowsAPI.WM_DESTROY:
                    // Puts the original window procedure back before the window is gone, so the
                    // managed delegate is not called for this window afterwards.
                    WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, savedWndProc);
                    break;
                case WM_ACTIVATE:
                    WindowsAPI.RECT rct;
                    WindowsAPI.GetWindowRect(hwnd, out rct);
                    // Centres on the primary screen. For example, a 1920-pixel-wide screen and a
                    // 500-pixel-wide window give posX = (1920 - 500) / 2 = 710, and the height is
                    // handled the same way.
                    int posX = (Screen.PrimaryScreen.Bounds.Width - (rct.Right - rct.Left)) / 2;
                    int posY = (Screen.PrimaryScreen.Bounds.Height - (rct.Bottom - rct.Top)) / 2;
                    WindowsAPI.MoveWindow(hwnd, posX, posY, rct.Right - rct.Left, rct.Bottom - rct.Top, true);
                    WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, WindowsAPI.ICON_SMALL, (int)hIcon);
                    WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, WindowsAPI.ICON_BIG, (int)hIcon);
                    // WS_EX_APPWINDOW, added to the extended style, gives the dialog its own taskbar button.
                    WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_EXSTYLE, new IntPtr(WindowsAPI.GetWindowLongPtr(hwnd, WindowsAPI.GWL_EXSTYLE).ToInt64() | WindowsAPI.WS_EX_APPWINDOW));
                    WindowsAPI.BringWindowToFront(hwnd);
                    break;
            }

            // Every message, including the two handled above, is still forwarded to the shell's
            // own procedure so the dialog keeps working normally.
            return WindowsAPI.CallWindowProc(savedWndProc, hwnd, uMsg, wParam, lParam);
        }

        delegate IntPtr WindowProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Held in a static field so the delegate stays reachable while native code holds the
        /// function pointer made from it.
        /// </summary>
        static WindowProc newWindowDeleg;
        static IntPtr savedWndProc;

        public static int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData)
        {
            switch (uMsg)
            {
                case WindowsAPI.BFFM_INITIALIZED:
                    WindowsAPI.SetWindowText(hwnd, instance.strTitle);
                    // The selection is posted rather than sent. wParam 1 tells the dialog that
                    // lpData is a path string, here the initial folder passed in by ShowDialog.
                    WindowsAPI.PostMessage(hwnd, BFFM_SETSELECTIONW, 1, lpData);
                    newWindowDeleg = MessageReceived;
                    IntPtr newWndProc = Marshal.GetFunctionPointerForDelegate(newWindowDeleg);
                    // Subclasses the dialog; the previous procedure is saved so MessageReceived
                    // can forward to it and restore it.
                    savedWndProc = WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, newWndProc);
                    break;
                case BFFM_SELCHANGED:
                    System.Threading.Thread.Sleep(100);
                    break;
            }

            return 0;
        }

        public String SelectedPath
        {
            get { return selectedPath; }
        }

        public DialogResult ShowDialog()
        {
            IntPtr pidlRoot;
            // Roots the tree at the drives list, so only folders under the computer's drives can
            // be browsed.
            WindowsAPI.SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL_DRIVES, out pidlRoot);

            // Unmanaged Unicode copy of the initial folder, reaching the callback as lpData; it is
            // freed as soon as the dialog returns.
            IntPtr lParam = Marshal.StringToHGlobalUni(this.initialDir);

            WindowsAPI.BROWSEINFO browseInfo = new WindowsAPI.BROWSEINFO();
            browseInfo.hwndOwner = IntPtr.Zero;
            browseInfo.pidlRoot = pidlRoot;
            browseInfo.pszDisplayName = IntPtr.Zero;
            browseInfo.lpszTitle = strText;
            browseInfo.ulFlags = 0x00000001 | 0x00000040 | 0x00000010;// BIF_RETURNONLYFSDIRS | BIF_NEWDIALOGSTYLE | BIF_EDITBOX;
            browseInfo.lpfn = BrowseCallbackProc;
            browseInfo.lParam = lParam;
            browseInfo.iImage = 0;

            IntPtr pidl;
            // The return value is the item id list of the chosen folder. Zero means the dialog was
            // cancelled.
            pidl = WindowsAPI.SHBrowseForFolderW(ref browseInfo);
            Marshal.FreeHGlobal(lParam);
            WindowsAPI.CoTaskMemFree(pidlRoot);
            // The icon is kept until the dialog is closed, since the window uses its handle.
            icon.Dispose();

            if (pidl != IntPtr.Zero)
            {
                // The path is read into a buffer of MAX_PATH (260) characters.
                StringBuilder str = new StringBuilder(MAX_PATH);
                WindowsAPI.SHGetPathFromIDListW(pidl, str);
                WindowsAPI.CoTaskMemFree(pidl);
                selectedPath = str.ToString();
                return DialogResult.OK;
            }
            else return DialogResult.Cancel;
        }
    }
}
