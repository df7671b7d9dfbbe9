/*
 * Code-behind for a reusable dialog whose header, description, two buttons and text input are set
 * through wrapper properties before it is shown. As an ordinary dialog, the first button sets
 * DialogResult to true and the second to false, and Enter and Escape click them. When
 * DialogLoadingVisible is set, it acts as a progress window instead. It shows one of three
 * pictures at random and starts a timer that fills a progress bar from the shared
 * MainClass.progressValue or a local estimate. Its second button sets the shared cancelPacking
 * flag and swaps in the cancel texts rather than closing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FC5ModInstaller;

	/// <summary>
	/// Interaction logic for InfoDialog.xaml
	/// </summary>
	public partial class InfoDialog : Window
    {
        /// <summary>
        /// Fallback estimate, used while MainClass.progressValue is not positive; each tick adds
        /// 100/progress - 1, so 50 becomes 51, then about 51.96, creeping toward 100 without
        /// passing it.
        /// </summary>
        private double progress = 50;

        public InfoDialog()
        {
            InitializeComponent();
        }

        public string DialogHeader {
            get { return this.dialog_header.Text; } 
            set { this.dialog_header.Text = value; }
        }

        public string DialogDesc {
            get { return this.dialog_desc.Text; }
            set { this.dialog_desc.Text = value; }
        }

        public string DialogButtonOK {
            get { return this.button_ok.Content.ToString(); }
            set { this.button_ok.Content = value; }
        }

        public string DialogButtonNOK {
            get { return this.button_nok.Content.ToString(); }
            set { this.button_nok.Content = value; }
        }

        public Visibility DialogButtonOKVisible {
            get { return this.button_ok.Visibility; }
            set { this.button_ok.Visibility = value; }
        }

        public Visibility DialogButtonNOKVisible {
            get { return this.button_nok.Visibility; }
            set { this.button_nok.Visibility = value; }
        }

        public Visibility DialogInputVisible {
            get { return this.dialog_input.Visibility; }
            set { this.dialog_input.Visibility = value; }
        }
        /// <summary>
        /// Plain properties with no effect of their own; DialogLoadingVisible must be set before
        /// the window loads, since Window_Loaded reads it once.
        /// </summary>
        public bool DialogLoadingVisible { get; set; }
        public string DialogCancelHeader { get; set; }
        public string DialogCancelText { get; set; }

        public string DialogInput
        {
            get { return this.dialog_input.Text; }
            set { this.dialog_input.Text = value; }
        }

        private void button_ok_Click(object sender, RoutedEventArgs e) {
            this.DialogResult = true;
        }

        private void button_nok_Click(object sender, RoutedEventArgs e) {
            // In a loading dialog (shown without waiting) the second button asks the work to stop.
            if(DialogLoadingVisible) {
                // The dialog stays open; stopping the work is left to whatever reads this flag,
                // and hiding the button stops a second cancel.
                ModInstallerData.MainClass.cancelPacking = true;
                dialog_header.Text = DialogCancelHeader;
                dialog_desc.Text = DialogCancelText;
                button_nok.Visibility = Visibility.Hidden;
                return;
            }
            this.DialogResult = false;
        }

        private void button_MouseEnter(object sender, MouseEventArgs e) {
            (sender as System.Windows.Controls.Button).Focus();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            switch (e.Key) {
                case Key.Enter:
                    // A loading dialog is not modal and has no result to set.
                    if (!DialogLoadingVisible)
                        button_ok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    break;
                case Key.Escape:
                    // Escape works on an ordinary dialog, or on a loading dialog only until its
                    // cancel button has been hidden by the first cancel.
                    if (!DialogLoadingVisible || button_nok.Visibility == Visibility.Visible)
                        button_nok.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    break;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Center the window on Mod Installer
            Window modinstaller = Application.Current.MainWindow;
            // Uses ActualWidth, which is known once layout has run at Loaded; for example, a main
            // window at Left 100 and 800 wide with a 400-wide dialog gives Left 300.
            this.Left = modinstaller.Left + ((modinstaller.Width - this.ActualWidth) / 2);
            this.Top = modinstaller.Top + ((modinstaller.Height - this.ActualHeight) / 2);
            Keyboard.Focus(this);
            // "Loading" image if enabled
            if(DialogLoadingVisible) {
                Random r = new();
                // The upper bound is exclusive, so choice is 1, 2 or 3, and exactly one picture
                // ends up visible.
                int choice = r.Next(1, 4);
                if(choice == 1) {
                    loadingPic1.Visibility = Visibility.Hidden;
                    loadingPic2.Visibility = Visibility.Visible;
                    loadingPic3.Visibility = Visibility.Hidden;
                }
                if(choice == 2) {
                    loadingPic1.Visibility = Visibility.Visible;
                    loadingPic2.Visibility = Visibility.Hidden;
                    loadingPic3.Visibility = Visibility.Hidden;
                }
                if(choice == 3) {
                    loadingPic1.Visibility = Visibility.Hidden;
                    loadingPic2.Visibility = Visibility.Hidden;
                    loadingPic3.Visibility = Visibility.Visible;
                }

                // Progress bar
                DispatcherTimer dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += dispatcherTimer_Tick;
                // The first tick waits 15 seconds, so a short operation closes before the progress
                // bar ever appears.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 15);
                dispatcherTimer.Start();
                // Stops the timer with the window, so ticks no longer touch the closed dialog's
                // controls.
                Closed += (s, a) => dispatcherTimer.Stop();
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e) {
            (sender as DispatcherTimer).Interval = new TimeSpan(0, 0, 0, 0, 1000);
            progressBar.Value = ModInstallerData.MainClass.progressValue > 0 ? ModInstallerData.MainClass.progressValue : progress;
            progressBar.Visibility = Visibility.Visible;
            progress += (100 / progress) - 1;
        }
    }
