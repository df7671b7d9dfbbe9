using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ModInstallerData;

namespace FC6ModInstaller;

/// <summary>
/// The crash dialog's logic. Its texts are fixed, since the crash may come before any language is
/// loaded: the first button sends the log that Logging writes as the crash report, the second
/// opens that log, the third closes the dialog.
/// </summary>
public static class SystemFailureHelper
{
    public static string sendingHeader = "Sending the crash report";
    public static string sendingDesc = "Please wait...";
    private static GameType game;

    public static void Init(Window window, GameType gameType, Button button1, Button button2, Button button3)
    {
        game = gameType;
        window.Title = "Mod Installer";
        button1.Content = "Send the report";
        button2.Content = "Show the log";
        button3.Content = "Close";
    }

    public static void SetDesc(TextBlock desc, string text)
    {
        desc.Text = text;
    }

    /// <summary>
    /// Sends the log on a worker to the game's folder on the update server (the updater's
    /// address), with the loading dialog open meanwhile; the header then tells the result. The
    /// send button stays disabled once the report is sent.
    /// </summary>
    public static void SystemFailureSend(TextBlock header, TextBlock desc, Button button1, Button button2, Button button3, InfoDialog dialog)
    {
        button1.IsEnabled = false;
        BackgroundWorker worker = new();
        worker.DoWork += (o, ea) => FileDownloader.UploadFile(Config.GetConfig("UpdateServer").Value + new SharedFunctions("", game).FCShortCode + "/", Logging.logName);
        worker.RunWorkerCompleted += (o, ea) =>
        {
            dialog.Close();
            if (ea.Error != null)
            {
                Logging.Write("Crash report was not sent." + SharedFunctions.devNote + ea.Error);
                header.Text = "The report could not be sent.";
                button1.IsEnabled = true;
            }
            else
            {
                header.Text = "The report was sent. Thank you.";
            }
        };
        dialog.Show();
        worker.RunWorkerAsync();
    }

    public static void SecondButton()
    {
        Process.Start(new ProcessStartInfo(Logging.logName) { UseShellExecute = true });
    }
}
