namespace ModInstallerData
{
    /// <summary>Shows a modal dialog; the result is true when the user pressed OK.</summary>
    public delegate bool ShowDialog(string header, string desc, string ok, bool nokShow = false, string nok = "", bool input = false, bool okShow = true, bool loading = false);

    /// <summary>Shows a modal dialog with one text field; the result is true when the user pressed OK.</summary>
    public delegate bool ShowInputDialog(string header, string desc, string ok, string nok, out string input);

    /// <summary>Shows a loading dialog without waiting; its cancel button asks with cancelHeader and cancelText.</summary>
    public delegate System.Windows.Window ShowDialogLoading(string header, string desc, string cancelBtn = "", string cancelHeader = "", string cancelText = "");
}
