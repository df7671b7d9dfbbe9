/*
 * Windows interop for the main window: EnableBlur copies an accent policy into unmanaged memory
 * and hands its pointer to SetWindowCompositionAttribute inside a WindowCompositionAttributeData,
 * and TaskbarStatus sets the taskbar button's state through the shell's taskbar COM object in
 * _taskbarList. Both use the window's native handle, which WindowInteropHelper gives as zero
 * before the window has one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ModInstallerData
{
    public partial class MainClass
    {
        private const int WCA_ACCENT_POLICY = 19;
        private const int ACCENT_ENABLE_BLURBEHIND = 3;

        private readonly string version = "v" + typeof(MainClass).Assembly.GetName().Version.ToString(2);

        /// <summary>Progress of the running download or pack in percent; 0 when none runs.</summary>
        public static double progressValue;
        /// <summary>Set by the loading dialog's cancel button; the running job stops at its next step.</summary>
        public static bool cancelPacking;
        /// <summary>The text that the loading dialog shows while the updater downloads a file.</summary>
        public static string updaterFile = "";
        private static Dictionary<int, string> loadingTexts = new Dictionary<int, string>();
        private static List<int> loadingTextsShown = new List<int>();

        /// <summary>Blurs what lies behind the window's transparent parts.</summary>
        public void EnableBlur()
        {
            var accent = new AccentPolicy { AccentState = ACCENT_ENABLE_BLURBEHIND };
            int accentSize = Marshal.SizeOf(accent);
            IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
            // The buffer is fresh, so there is no old structure to free first; it is freed once
            // the call returns, and the call's result is dropped, so a failure goes unnoticed.
            Marshal.StructureToPtr(accent, accentPtr, false);
            var data = new WindowCompositionAttributeData { Attribute = WCA_ACCENT_POLICY, SizeOfData = accentSize, Data = accentPtr };
            _ = SetWindowCompositionAttribute(new WindowInteropHelper(window).Handle, ref data);
            Marshal.FreeHGlobal(accentPtr);
        }

        /// <summary>The taskbar button's progress: 0 none, 1 working, 2 error.</summary>
        public void TaskbarStatus(int status)
        {
            // 1 gives Indeterminate, 2 Error, and every other value, 0 included, NoProgress.
            var state = status == 1 ? TaskbarProgressState.Indeterminate : status == 2 ? TaskbarProgressState.Error : TaskbarProgressState.NoProgress;
            // Invoke runs the call on the window's thread, so worker threads may call this; the
            // caller waits until it is done.
            window.Dispatcher.Invoke(() => _taskbarList.SetProgressState(new WindowInteropHelper(window).Handle, state));
        }
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order when marshaled, as the native
    /// structures expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AccentPolicy
    {
        public int AccentState;
        public int AccentFlags;
        public int GradientColor;
        public int AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WindowCompositionAttributeData
    {
        public int Attribute;
        public IntPtr Data;
        public int SizeOfData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    /// <summary>
    /// The values are the shell's progress flags; the normal and paused ones are not declared.
    /// </summary>
    internal enum TaskbarProgressState
    {
        NoProgress = 0,
        Indeterminate = 0x1,
        Error = 0x4,
    }

    /// <summary>The shell's taskbar list, up to the progress state that TaskbarStatus sets.</summary>
    [ComImport]
    [Guid("c43dc798-95d1-4bea-9030-bb99e2983a1a")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ITaskbarList4
    {
        /// <summary>
        /// COM binds these by slot, so they follow the native interface's order up to
        /// SetProgressState and must not be reordered or removed; PreserveSig with void drops each
        /// returned HRESULT.
        /// </summary>
        [PreserveSig] void HrInit();
        [PreserveSig] void AddTab(IntPtr hwnd);
        [PreserveSig] void DeleteTab(IntPtr hwnd);
        [PreserveSig] void ActivateTab(IntPtr hwnd);
        [PreserveSig] void SetActiveAlt(IntPtr hwnd);
        [PreserveSig] void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        [PreserveSig] void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        [PreserveSig] void SetProgressState(IntPtr hwnd, TaskbarProgressState state);
    }

    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CTaskbarList
    {
    }
}
