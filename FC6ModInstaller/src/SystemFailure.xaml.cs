/*
 * Code-behind for an error window that hands its work to SystemFailureHelper. Loading the window
 * registers it and its three buttons with the helper for Far Cry 6. The first button opens a
 * loading dialog while the helper sends the header and description text, the second defers to the
 * helper, and the third closes the window.
 */
using System.Windows;
using System.Windows.Input;
using ModInstallerData;
using System.Windows.Controls;

namespace FC6ModInstaller
{
    public partial class SystemFailure : Window
    {
        public SystemFailure()
        {
            InitializeComponent();
        }

        private void button_1_Click(object sender, RoutedEventArgs e)
        {
            // With both buttons and the input hidden, this dialog shows only a loading indicator,
            // which the helper receives for the send.
            var diag = new InfoDialog
            {
                Owner = GetWindow(this),
                DialogHeader = SystemFailureHelper.sendingHeader,
                DialogButtonOK = "",
                DialogButtonNOK = "",
                DialogButtonOKVisible = Visibility.Hidden,
                DialogButtonNOKVisible = Visibility.Hidden,
                DialogInputVisible = Visibility.Hidden,
                DialogLoadingVisible = true,
                DialogDesc = SystemFailureHelper.sendingDesc
            };
            SystemFailureHelper.SystemFailureSend(header, desc, button_1, button_2, button_3, diag);
        }

        private void button_2_Click(object sender, RoutedEventArgs e)
        {
            SystemFailureHelper.SecondButton();
        }

        private void button_3_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// Hovering moves keyboard focus to the hovered button, so the sender is assumed to be a
        /// Button.
        /// </summary>
        private void button_MouseEnter(object sender, MouseEventArgs e)
        {
            (sender as Button).Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SystemFailureHelper.Init(this, GameType.FarCry6, button_1, button_2, button_3);
        }

        /// <summary>
        /// Other code can replace the shown description text through the helper.
        /// </summary>
        public void SetDesc(string d)
        {
            SystemFailureHelper.SetDesc(desc, d);
        }
    }
}
