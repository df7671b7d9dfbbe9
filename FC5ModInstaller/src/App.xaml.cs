/*
 * Handles exceptions raised on the UI dispatcher thread for the whole application: each one is
 * shown to the user, written to the log, and then ends the application. It also defines three
 * converters that map a measured width to a horizontal offset. The offset is zero below a
 * threshold and becomes more negative as the width grows past it. The converters differ only in
 * their threshold and constant.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ModInstallerData;

namespace FC5ModInstaller;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Exception in main thread
        Dispatcher.UnhandledException += OnDispatcherUnhandledException;
        // The editors' cells update their entry on each change; a cell keeps what is typed, so a
        // decimal point typed last in a sight's value is not cut off by the update.
        FrameworkCompatibilityPreferences.KeepTextBoxDisplaySynchronizedWithTextProperty = false;
    }

    void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // The message box blocks until it is dismissed, so logging and shutdown happen only after
        // the user clicks OK; the log receives the full exception text, including the stack trace.
        MessageBox.Show("Runtime error!\n\nAn unhandled exception occurred: " + e.Exception.Message + "\n\nPlease contact author of Mod Installer.", "Mod Installer", MessageBoxButton.OK, MessageBoxImage.Error);
        ModInstallerData.Logging.Write(e.Exception.ToString());
        System.Windows.Application.Current.Shutdown();
        // Marking the exception handled stops WPF's default unhandled-exception behaviour, so the
        // explicit shutdown above is what ends the application.
        e.Handled = true;
    }
}


public class MarqueeConverter : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        double x = System.Convert.ToDouble(value);
        // A width of 500 gives 0 and a width of 600 gives -110; just past the threshold, 510
        // already gives -20.
        return (x < 510) ? 0.0 : -x + 490;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        // Only negates the value and does not undo the threshold or the constant; the other two
        // converters do the same.
        return -System.Convert.ToDouble(value);
    }
}

public class MarqueeConverterSelectButton : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        double x = System.Convert.ToDouble(value);
        // Continuous at the threshold: 530 gives 0 and 700 gives -170.
        return (x < 530) ? 0.0 : -x + 530;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        return -System.Convert.ToDouble(value);
    }
}

public class MarqueeConverterDependencyButton : IValueConverter {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        double x = System.Convert.ToDouble(value);
        // Continuous at 610: 610 gives 0 and 700 gives -90.
        return (x < 610) ? 0.0 : -x + 610;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        return -System.Convert.ToDouble(value);
    }
}
