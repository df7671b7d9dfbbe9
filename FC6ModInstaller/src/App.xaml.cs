using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace FC6ModInstaller;
/// <summary>
/// Interaktionslogik für "App.xaml"
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The named mutex is requested as initially owned, so only the first process to create it
    /// holds it; later starts see it as taken.
    /// </summary>
    private readonly Mutex _mutex = new(true, "FC6ModInstallerInstance");

    /// <summary>
    /// Construktor
    /// </summary>
    public App()
    {
        // A zero timeout makes this a non-blocking test; false means another instance owns the
        // mutex.
        if (!_mutex.WaitOne(TimeSpan.Zero))
        {
            // Programm schon gestartet
            ShowExistingWindow();
            // Shutdown only queues the exit, so the handler below is still attached in this
            // process.
            Shutdown();
        }

        // Abfangen, wenn sonst nichts gefangen war
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
    }

    private const int SW_SHOWNORMAL = 1;

    [DllImport("User32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Brings the window of the instance already running (same process name) to the front.
    /// </summary>
    private static void ShowExistingWindow()
    {
        Process current = Process.GetCurrentProcess();
        foreach (Process process in Process.GetProcessesByName(current.ProcessName))
        {
            if (process.Id != current.Id && process.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
                SetForegroundWindow(process.MainWindowHandle);
                return;
            }
        }
    }

    /// <summary>
    /// Fehlerdialog anzeigen
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnDispatcherUnhandledException(object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        ModInstallerData.Logging.Write(e.Exception.ToString(), false);
        SystemFailure systemError = new();
        systemError.SetDesc(e.Exception.Message);
        systemError.ShowDialog();
        // Killing the process after the dialog ends the app even though the exception is marked
        // handled, so no code runs on in an unknown state.
        Process.GetCurrentProcess().Kill();
        e.Handled = true;
    }
}
