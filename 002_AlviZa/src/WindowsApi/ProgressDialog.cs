/*
 * Wraps the Windows shell's progress dialog. ProgressDialog creates the shell's COM object only on
 * Windows NT platforms and forwards each IProgressDialog call to it. When the object is absent, it
 * does nothing and reports no cancel. Progress fills any such dialog with byte counts and speed,
 * and it brings the dialog's window forward through the underlying shell object's IOleWindow
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace AlviZa.WindowsApi
{
    [Flags]
    public enum PROGDLG
    {
        Modal = 0x1
    }

    /// <summary>The Windows shell's progress dialog interface (shlobj.h).</summary>
    [ComImport]
    [Guid("EBBC7C04-315E-11d2-B62F-00C04F8EDCC4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IProgressDialog
    {
        /// <summary>
        /// The methods are declared in the native interface's vtable order. COM calls them by slot,
        /// so reordering them would call the wrong method.
        /// </summary>
        void StartProgressDialog(IntPtr hwndParent, [MarshalAs(UnmanagedType.IUnknown)] object punkEnableModless, PROGDLG dwFlags, IntPtr pvResevered);
        void StopProgressDialog();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pwzTitle);
        void SetAnimation(IntPtr hInstAnimation, int idAnimation);
        /// <summary>
        /// PreserveSig is needed because the native method returns a BOOL, not an HRESULT. Without
        /// it, the result would be read as an error code.
        /// </summary>
        [PreserveSig]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool HasUserCancelled();
        void SetProgress(int dwCompleted, int dwTotal);
        void SetProgress64(ulong ullCompleted, ulong ullTotal);
        void SetLine(int dwLineNum, [MarshalAs(UnmanagedType.LPWStr)] string pwzString, [MarshalAs(UnmanagedType.Bool)] bool fCompactPath, IntPtr pvResevered);
        void SetCancelMsg([MarshalAs(UnmanagedType.LPWStr)] string pwzCancelMsg, IntPtr pvResevered);
        void Timer(int dwTimerAction, IntPtr pvResevered);
    }

    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleWindow
    {
        IntPtr GetWindow();
        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    /// <summary>
    /// The shell's progress dialog where Windows has one; elsewhere nothing is shown and the
    /// user never cancels.
    /// </summary>
    public class ProgressDialog : IProgressDialog
    {
        private static readonly Guid ClsidProgressDialog = new Guid("F8383852-FCD3-11d1-A6B9-006097DF5BD4");

        /// <summary>
        /// Shell is null off Windows NT platforms, and every forwarding member below checks it with
        /// ?..
        /// </summary>
        internal IProgressDialog Shell { get; }

        public ProgressDialog()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Shell = (IProgressDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(ClsidProgressDialog));
            }
        }

        public void StartProgressDialog(IntPtr hwndParent, object punkEnableModless, PROGDLG dwFlags, IntPtr pvResevered) => Shell?.StartProgressDialog(hwndParent, punkEnableModless, dwFlags, pvResevered);
        public void StopProgressDialog() => Shell?.StopProgressDialog();
        public void SetTitle(string pwzTitle) => Shell?.SetTitle(pwzTitle);
        public void SetAnimation(IntPtr hInstAnimation, int idAnimation) => Shell?.SetAnimation(hInstAnimation, idAnimation);
        /// <summary>
        /// An absent dialog answers false, so a loop polling for cancel keeps going.
        /// </summary>
        public bool HasUserCancelled() => Shell?.HasUserCancelled() ?? false;
        public void SetProgress(int dwCompleted, int dwTotal) => Shell?.SetProgress(dwCompleted, dwTotal);
        public void SetProgress64(ulong ullCompleted, ulong ullTotal) => Shell?.SetProgress64(ullCompleted, ullTotal);
        public void SetLine(int dwLineNum, string pwzString, bool fCompactPath, IntPtr pvResevered) => Shell?.SetLine(dwLineNum, pwzString, fCompactPath, pvResevered);
        public void SetCancelMsg(string pwzCancelMsg, IntPtr pvResevered) => Shell?.SetCancelMsg(pwzCancelMsg, pvResevered);
        public void Timer(int dwTimerAction, IntPtr pvResevered) => Shell?.Timer(dwTimerAction, pvResevered);
    }

    /// <summary>Progress figures and window order of a progress dialog.</summary>
    public static class Progress
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>Shows bytes done of the total and, once time has passed, the speed in MB/s.</summary>
        public static void Update(IProgressDialog dialog, long completed, long total, double elapsedSeconds)
        {
            if (dialog == null) return;
            // Negative counts are clamped to zero before the cast, because a negative long cast to
            // ulong gives a huge value.
            dialog.SetProgress64((ulong)Math.Max(completed, 0), (ulong)Math.Max(total, 0));
            const double mb = 1024.0 * 1024.0;
            // For example, 5242880 of 10485760 bytes after 2 seconds reads "5.0 MB of 10.0 MB (2.5
            // MB/s)".
            string line = $"{completed / mb:0.0} MB of {total / mb:0.0} MB";
            // With no elapsed time, the speed is left out rather than dividing by zero.
            if (elapsedSeconds > 0)
            {
                line += $" ({completed / mb / elapsedSeconds:0.0} MB/s)";
            }
            dialog.SetLine(2, line, false, IntPtr.Zero);
        }

        public static void ShowToFront(IProgressDialog dialog)
        {
            // A ProgressDialog wrapper is unwrapped to its shell object, because only that COM
            // object can answer the IOleWindow cast. Other dialogs are cast as they are.
            var shell = (dialog as ProgressDialog)?.Shell ?? dialog;
            if (shell is IOleWindow window)
            {
                SetForegroundWindow(window.GetWindow());
            }
        }
    }
}
