/*
 * Shows a message, a question or a text prompt through properties that are set before it opens, or
 * a progress view in loading mode that reads static fields of MainClass on a timer. On load it
 * takes its size from the application's main window and centres on that window. In loading mode
 * Enter and Escape no longer press its buttons, and one of three pictures is picked at random. One
 * timer moves the progress bar and shows MainClass.updaterFile while that is set, and a second
 * swaps the loading text every five seconds. The cancel button and Escape set
 * MainClass.cancelPacking and swap in the cancel texts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ModInstallerData;

namespace FC6ModInstaller;

/// <summary>
/// Interaktionslogik für InfoDialog.xaml
/// </summary>
public partial class InfoDialog : Window
{
    public InfoDialog()
    {
        InitializeComponent();
    }

    public string DialogHeader
    {
        get
        {
            return dialog_header.Text;
        }
        set
        {
            dialog_header.Text = value;
        }
    }

    public string DialogDesc
    {
        get
        {
            return dialog_desc.Text;
        }
        set
        {
            dialog_desc.Text = value;
        }
    }

    public string DialogButtonOK
    {
        get
        {
            return button_ok.Content.ToString();
        }
        set
        {
            button_ok.Content = value;
        }
    }
    public string DialogButtonNOK
    {
        get
        {
            return button_nok.Content.ToString();
        }
        set
        {
            button_nok.Content = value;
        }
    }

    public Visibility DialogButtonOKVisible
    {
        get
        {
            return button_ok.Visibility;
        }
        set
        {
            button_ok.Visibility = value;
        }
    }

    public Visibility DialogButtonNOKVisible
    {
        get
        {
            return button_nok.Visibility;
        }
        set
        {
            button_nok.Visibility = value;
        }
    }

    public Visibility DialogInputVisible
    {
        get
        {
            return dialog_input.Visibility;
        }
        set
        {
            dialog_input.Visibility = value;
        }
    }

    /// <summary>
    /// Shown in place of the header once the cancel button is pressed, with DialogCancelText in
    /// place of the description.
    /// </summary>
    public string DialogCancelHeader { get; set; }

    public string DialogCancelText { get; set; }

    /// <summary>
    /// Empty means no cancel button: Window_Loaded shows the button, and Window_KeyDown routes
    /// Escape to it, only when this holds a label.
    /// </summary>
    public string DialogCancelBtn { get; set; } = "";

    /// <summary>
    /// Must be set before the window loads: it starts the timers and pictures in Window_Loaded and
    /// stops Enter and Escape from pressing OK and NOK.
    /// </summary>
    public bool DialogLoadingVisible { get; set; }

    public string DialogInput
    {
        get
        {
            return dialog_input.Text;
        }

        set
        {
            dialog_input.Text = value;
        }
    }

    /// <summary>
    /// Made-up progress, shown while MainClass.progressValue is zero. Each tick adds 100 / progress
    /// - 1, so 50 becomes 51 and then about 51.96, with ever smaller steps toward 100.
    /// </summary>
    private double progress = 50;

    private void button_ok_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a dialog opened with ShowDialog and makes that call return
        // true; button_nok_Click gives false the same way.
        DialogResult = true;
    }

    private void button_nok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void button_cancel_Click(object sender, RoutedEventArgs e)
    {
        // The flag is static, so anything that reads MainClass.cancelPacking sees the request. The
        // dialog stays open with the cancel texts, and the button is hidden so it can be pressed
        // only once.
        MainClass.cancelPacking = true;
        this.dialog_desc.Text = this.DialogCancelText;
        this.dialog_header.Text = this.DialogCancelHeader;
        this.button_cancel.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Focus follows the mouse, so the button under the pointer is the focused one.
    /// </summary>
    private void button_MouseEnter(object sender, MouseEventArgs e)
    {
        (sender as Button)?.Focus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // In loading mode no button keys are taken, so neither Enter nor Escape can close the
        // progress view.
        if (!DialogLoadingVisible)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    button_ok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                case Key.Escape:
                    button_nok.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
            }
        }
        // This is checked after the switch, so with a cancel label set, Escape presses cancel, and
        // outside loading mode it presses NOK as well.
        if (DialogCancelBtn != "" && e.Key == Key.Escape)
        {
            button_cancel.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var main = Application.Current.MainWindow;

        // Height follows the main window, and width keeps a ratio of about 2.55 to 1: a main
        // window 900 high gives a dialog of 600 by about 1527.
        Height = main.Height - 300;
        Width = Height * 2.5454;
        // The size just set is used for centring on the main window: ActualWidth and ActualHeight
        // still hold the layout's old size here.
        Left = main.Left + ((main.Width - Width) / 2);
        Top = main.Top + ((main.Height - Height) / 2);

        // Keyboard focus goes to the window so that Window_KeyDown receives Enter and Escape from
        // the start.
        Keyboard.Focus(this);

        if (DialogLoadingVisible == true)
        {
            var random = new Random();
            // The upper bound of Next is exclusive, so this is 1, 2 or 3, and each case below
            // shows exactly one of the three pictures.
            var showLoadingPic = random.Next(1, 4);
            if (showLoadingPic == 1)
            {
                this.loadingPic1.Visibility = Visibility.Hidden;
                this.loadingPic2.Visibility = Visibility.Visible;
                this.loadingPic3.Visibility = Visibility.Hidden;
            }

            if (showLoadingPic == 2)
            {
                this.loadingPic1.Visibility = Visibility.Visible;
                this.loadingPic2.Visibility = Visibility.Hidden;
                this.loadingPic3.Visibility = Visibility.Hidden;
            }

            if (showLoadingPic == 3)
            {
                this.loadingPic1.Visibility = Visibility.Hidden;
                this.loadingPic2.Visibility = Visibility.Hidden;
                this.loadingPic3.Visibility = Visibility.Visible;
            }
            DispatcherTimer progressTimer = new();
            progressTimer.Tick += ProgressTimer_Tick;
            // With real progress the first tick comes at once; without it, the bar stays hidden
            // for 15 seconds before the made-up progress starts.
            progressTimer.Interval = new TimeSpan(0, 0, MainClass.progressValue > 0 ? 0 : 15);
            progressTimer.Start();

            var loadingTextTimer = new DispatcherTimer();
            loadingTextTimer.Tick += LoadingTextTimer_Tick;
            loadingTextTimer.Interval = new TimeSpan(0, 0, 5);
            loadingTextTimer.Start();
            // Both timers stop when the window closes. A DispatcherTimer keeps ticking until it is
            // stopped, so the ticks would otherwise go on touching this window's controls.
            Closed += (s, a) => { progressTimer.Stop(); loadingTextTimer.Stop(); };

            Cursor = Cursors.Wait;

            if (DialogCancelBtn != "")
            {
                button_cancel.Visibility = Visibility.Visible;
                this.button_cancel.Content = DialogCancelBtn;
            }
        }

    }
    void ProgressTimer_Tick(object? sender, EventArgs e)
    {
        (sender as DispatcherTimer).Interval = new TimeSpan(0, 0, 0, 0, MainClass.progressValue > 0 ? 100 : 1000);
        // Real progress wins whenever it is above zero. The interval set just before is 100 ms for
        // real progress and 1000 ms for the made-up value.
        progressBar.Value = MainClass.progressValue > 0 ? MainClass.progressValue : progress;
        progressBar.Visibility = Visibility.Visible;
        // This keeps advancing even while the real value is shown, so if the real value falls back
        // to zero, the made-up one resumes from a higher point.
        progress += (100 / progress) - 1;
        // A non-empty updaterFile replaces the text on every tick, and LoadingTextTimer_Tick stays
        // quiet meanwhile.
        if (MainClass.updaterFile != "")
        {
            dialog_desc.Text = MainClass.updaterFile;
        }
    }

    void LoadingTextTimer_Tick(object? sender, EventArgs e)
    {
        if (MainClass.updaterFile == "")
        {
            // MainClass.LoadingTextSelect receives the current text and returns the one to show
            // next.
            dialog_desc.Text = MainClass.LoadingTextSelect(dialog_desc.Text);
        }
    }
}
