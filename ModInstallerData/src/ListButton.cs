/*
 * Holds the data for one button in a bound list. Only ButtonState raises PropertyChanged, naming
 * itself through CallerMemberName, so a bound view refreshes on state changes but not when text,
 * id, style, collapse flag or extra data change after binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ModInstallerData {
    public class ListButton : INotifyPropertyChanged {
        public string ButtonContent { get; set; }
        public string ButtonID { get; set; }
        private int buttonState;
        public int ButtonState {
            get { return buttonState; }
            set {
                buttonState = value;
                NotifyPropertyChanged();
            }
        }
        public Style ButtonStyle { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool ButtonIsCollapsed { get; set; }
        public string ButtonOtherData { get; set; }
    }
}
