/*
 * A plain holder for a list button's text, identifier, integer state and style.
 */
using System.Windows.Controls;
using System.Windows;

namespace FC5ModInstaller;

// ListButton

    internal class ListButton
    {
        public string ButtonContent { get; set; }
        public string ButtonID { get; set; }
        public int ButtonState { get; set; }
        public Style ButtonStyle { get; set; }
    }
