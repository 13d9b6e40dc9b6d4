/*
 * Wraps the few Windows calls the setup window uses: monitor and window DPI, rounded corners,
 * releasing the mouse capture and sending a message. It also provides a folder chooser built on
 * the shell's file dialog. Every wrapper catches a missing DLL or entry point and then either
 * returns 96 or does nothing, so callers need no guards of their own. The folder chooser creates
 * the dialog, adds folder options, sets the title and start folder, shows the dialog and reads
 * back the chosen path. It releases the dialog on every way out.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BipFlowSetup
{
    // Chamadas do Windows. Onde o sistema não tem a chamada (Windows antigo, Mono), o DPI é 96
    // e o resto não faz nada.
    static class Native
    {
        /// <summary>
        /// The four ints marshal in declaration order into the native rectangle layout, so the
        /// field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Passed by value to MonitorFromPoint, and sequential layout keeps X before Y as the
        /// native point expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        static extern bool ReleaseCaptureNative();

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromPoint(POINT pt, uint flags);

        /// <summary>
        /// When shcore.dll or this entry is missing, the call throws, and MonitorDpi catches that
        /// and returns 96.
        /// </summary>
        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

        // O DPI efetivo do monitor sob o ponto.
        public static int MonitorDpi(int x, int y)
        {
            try
            {
                // 2 is MONITOR_DEFAULTTONEAREST and type 0 the effective DPI.
                IntPtr mon = MonitorFromPoint(new POINT { X = x, Y = y }, 2);
                uint dx, dy;
                // A non-zero result means the call failed, and a zero X value is not usable, so
                // both fall through to 96. Only the X value is returned, and dy is read and
                // dropped.
                if (GetDpiForMonitor(mon, 0, out dx, out dy) == 0 && dx > 0) return (int)dx;
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            return 96;
        }

        public static int WindowDpi(IntPtr hwnd)
        {
            // A zero result is treated like a missing call and gives the same 96.
            try { uint dpi = GetDpiForWindow(hwnd); if (dpi > 0) return (int)dpi; }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
            return 96;
        }

        // Cantos arredondados da janela sem borda (Windows 11).
        public static void StyleWindow(IntPtr hwnd)
        {
            // 33 is DWMWA_WINDOW_CORNER_PREFERENCE and 2 DWMWCP_ROUND.
            int round = 2;
            // The returned HRESULT is ignored, so a system that does not know attribute 33 just
            // keeps its usual corners. Only a missing DLL or entry throws, and that is caught.
            try { DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int)); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        public static void ReleaseCapture()
        {
            try { ReleaseCaptureNative(); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }

        public static void SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            // The message's reply is discarded, so this wrapper only suits messages whose result
            // is not needed.
            try { SendMessageNative(hWnd, msg, wParam, lParam); }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }
        }
    }

    // O seletor de pastas do sistema (IFileOpenDialog). Sem COM, lança, e quem chama usa outro.
    static class FolderPicker
    {
        /// <summary>
        /// Pick ORs both flags onto the dialog's current options, which turns the open dialog into
        /// a chooser that accepts only file-system folders.
        /// </summary>
        const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40;
        /// <summary>
        /// Show returns this code when the user cancels, and Pick maps it to null instead of an
        /// exception.
        /// </summary>
        const int ERROR_CANCELLED = unchecked((int)0x800704C7);
        /// <summary>
        /// Makes GetDisplayName return a plain file-system path rather than a name for display.
        /// </summary>
        const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// With PreserveSig false a failing HRESULT throws, so a start folder that cannot be parsed
        /// aborts Pick rather than being skipped.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr bindCtx, [In] ref Guid riid, out IShellItem item);

        // A pasta escolhida, ou null quando a escolha é cancelada.
        public static string Pick(IntPtr owner, string title, string startIn)
        {
            // Creating the ComImport class makes the COM object, and the cast queries it for
            // IFileDialog. If either step throws, it happens before the try, so there is nothing
            // to release.
            IFileDialog dlg = (IFileDialog)new FileOpenDialog();
            try
            {
                uint options;
                // Reading the options first keeps the dialog's defaults and only adds the two
                // flags.
                dlg.GetOptions(out options);
                dlg.SetOptions(options | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
                dlg.SetTitle(title);
                if (!string.IsNullOrEmpty(startIn) && Directory.Exists(startIn))
                {
                    Guid iid = typeof(IShellItem).GUID;
                    IShellItem start;
                    SHCreateItemFromParsingName(startIn, IntPtr.Zero, ref iid, out start);
                    dlg.SetFolder(start);
                }
                // Show keeps its raw HRESULT so that a cancel can be told apart from a real
                // failure.
                int hr = dlg.Show(owner);
                if (hr == ERROR_CANCELLED) return null;
                // Zero passes through, and any other code throws here before GetResult is reached.
                Marshal.ThrowExceptionForHR(hr);
                IShellItem item;
                dlg.GetResult(out item);
                string path;
                item.GetDisplayName(SIGDN_FILESYSPATH, out path);
                return path;
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
        class FileOpenDialog { }

        // The slots follow the vtable up to GetResult; the ones not called keep only their place.
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileDialog
        {
            /// <summary>
            /// Show comes first because IFileDialog inherits it from the modal-window interface. It
            /// is the only method that returns its code instead of throwing.
            /// </summary>
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr specs);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            /// <summary>
            /// Nothing after GetResult is declared, so methods further down the native table cannot
            /// be called through this interface.
            /// </summary>
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
            /// <summary>
            /// Only the first three IShellItem slots are declared. BindToHandler and GetParent are
            /// never called and serve only to keep GetDisplayName in the third position.
            /// </summary>
            void BindToHandler(IntPtr bindCtx, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }
    }
}
