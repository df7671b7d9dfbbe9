/*
 * Wires the window's controls to a MainClass object that is built in Window_Loaded. It hands that
 * object three dialog factories built on InfoDialog: a modal question, a modal text prompt and a
 * modeless loading view. The start then either runs at once or waits for the first-run panel's
 * continue button, and both paths end in Start, which sets the texts and calls
 * MainClass.InitWindow. Rows of the package, wiki, backup and first-run lists share one handler,
 * which finds the owning list from the row and reads the row's Tag as its ID. The file also holds
 * the converters, the circular progress bar and the attached image property that the XAML binds
 * to.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ModInstallerData;

namespace FC6ModInstaller;

/// <summary>
/// The main window: it hands its controls and dialogs to MainClass and passes each control's
/// event on to the MainClass member that does the job.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Null until Window_Loaded runs; every handler below goes through it.
    /// </summary>
    private MainClass mainClass;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Modal: it blocks until the dialog closes and is true only when OK was pressed. MainClass
    /// receives it as its question and message dialog.
    /// </summary>
    private bool ShowDialog(string header, string desc, string ok, bool nokShow = false, string nok = "", bool input = false, bool okShow = true, bool loading = false)
    {
        // A dialog closed without a button gives null, which counts as the second button.
        return NewDialog(header, desc, ok, nokShow, nok, input, okShow, loading).ShowDialog() == true;
    }

    /// <summary>
    /// Shows both buttons and the input box. The typed text comes back through input whichever
    /// button closed the dialog.
    /// </summary>
    private bool ShowInputDialog(string header, string desc, string ok, string nok, out string input)
    {
        InfoDialog dialog = NewDialog(header, desc, ok, true, nok, true);
        bool result = dialog.ShowDialog() == true;
        input = dialog.DialogInput;
        return result;
    }

    /// <summary>
    /// Shown without waiting; the caller closes it. With a cancel label its cancel button sets
    /// MainClass.cancelPacking and shows cancelHeader and cancelText.
    /// </summary>
    private Window ShowDialogLoading(string header, string desc, string cancelBtn = "", string cancelHeader = "", string cancelText = "")
    {
        // No OK button, no NOK button and loading mode on, so neither a button nor Enter can close
        // it; only the caller's Close ends it.
        InfoDialog dialog = NewDialog(header, desc, "", false, "", false, false, true);
        dialog.DialogCancelBtn = cancelBtn;
        dialog.DialogCancelHeader = cancelHeader;
        dialog.DialogCancelText = cancelText;
        dialog.Show();
        return dialog;
    }

    /// <summary>
    /// Owner ties the dialog to this window. Hidden, not Collapsed, keeps the space of hidden
    /// controls in the dialog's layout.
    /// </summary>
    private InfoDialog NewDialog(string header, string desc, string ok, bool nokShow = false, string nok = "", bool input = false, bool okShow = true, bool loading = false)
    {
        return new InfoDialog
        {
            Owner = this,
            DialogHeader = header,
            DialogDesc = desc,
            DialogButtonOK = ok,
            DialogButtonNOK = nok,
            DialogButtonOKVisible = okShow ? Visibility.Visible : Visibility.Hidden,
            DialogButtonNOKVisible = nokShow ? Visibility.Visible : Visibility.Hidden,
            DialogInputVisible = input ? Visibility.Visible : Visibility.Hidden,
            DialogLoadingVisible = loading,
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Built in Loaded because MainClass needs the window's handle (blur, maximize box).
        mainClass = new MainClass(GameType.FarCry6, ic, this, packageDescription, headerPictureViewerBg, headerPictureViewer, packageOptionScrollView,
            packageOptionHeader, savesButton, button_conflicting, button_pack, update_button, langEntryHeader, versionText, ShowDialog, ShowInputDialog, ShowDialogLoading);
        // Attached only now: SizeChanged comes already with the first layout, and a second start
        // closes this window (App's Shutdown) before Loaded, with no MainClass to close.
        Closing += (s, a) => mainClass.CloseWindow();
        SizeChanged += (s, a) => mainClass.ResizeWindow();
        // Built before the first-run check, so the options list exists whichever path the start
        // takes.
        mainClass.GenerateOptionsList(packageOptionsList);
        // Without a first-run choice the settings are loaded at once and the start goes on.
        if (!mainClass.PrepareFirstRunWindow(fric_langs, fric_settings, fi_settings_header, mainControls, firstRunControls))
        {
            // The same path as FirstRunContinue_Click, without the continue step.
            Start();
        }
    }

    /// <summary>
    /// Runs once the settings and the language are loaded: sets the texts, then selects the game
    /// and loads the wiki and the packages.
    /// </summary>
    private void Start()
    {
        // Each text comes from Languages by a numeric key, and one key always gives one text, as
        // button_suse and button_irestore share 27583.
        langEntryHeader.Text = Languages.GetString(52202);
        langEntrySettings.Content = Languages.GetString(56899);
        fatPath.Content = Languages.GetString(47879);
        button_run.Content = Languages.GetString(12577);
        button_clear.Content = Languages.GetString(90202);
        button_restore.Content = Languages.GetString(51365);
        button_pack.Content = Languages.GetString(53162);
        button_conflicting.Content = Languages.GetString(44518);
        update_button.Content = Languages.GetString(87025);
        savesButton.Content = Languages.GetString(55604);
        button_installed.Content = Languages.GetString(58603);
        // This key is computed by LangRepl.Value instead of being written as a number.
        button_preset.Content = Languages.GetString(LangRepl.Value("Toast", "ImpExp", 3, true));
        button_wclose.Content = Languages.GetString(94495);
        button_sadd.Content = Languages.GetString(45630);
        button_suse.Content = Languages.GetString(27583);
        button_sdelete.Content = Languages.GetString(88024);
        button_sclose.Content = Languages.GetString(34219);
        button_irestore.Content = Languages.GetString(27583);
        button_iclose.Content = Languages.GetString(18687);
        // Called last, after every text is set; it receives the wiki list wic.
        mainClass.InitWindow(wic);
    }

    private void FirstRunContinue_Click(object sender, RoutedEventArgs e)
    {
        // Applies the first-run choices and swaps the panels back before Start loads the rest.
        mainClass.PrepareFirstRunWindowContinue(mainControls, firstRunControls);
        Start();
    }

    /// <summary>
    /// Rows of every list share one template; the list that holds the row tells what a click
    /// does: a package or category, a wiki page, a backup, or a first-run choice.
    /// </summary>
    private void ListButton_Click(object sender, RoutedEventArgs e)
    {
        Button row = (Button)sender;
        // A row's TemplatedParent is the list's item container, and ItemsControlFromItemContainer
        // gives the list that owns it; comparing that list with the named lists picks the action.
        ItemsControl list = ItemsControl.ItemsControlFromItemContainer(row.TemplatedParent);
        // The Tag must be a string: for packages and backups it is an index, and for categories it
        // is "category-" followed by a number.
        string id = (string)row.Tag;
        // Any list not named in these checks is taken as a first-run list: fric_langs gives choice
        // 0, and every other list gives 1.
        if (list == ic)
        {
            // "category-3" opens category 3. Any other ID must parse as a package index, or
            // int.Parse throws.
            if (id.StartsWith("category-")) mainClass.ListItemCategory(int.Parse(id.Substring("category-".Length)));
            else mainClass.ListItemSelect(int.Parse(id));
        }
        else if (list == wic) mainClass.WikiParseDescription(row);
        else if (list == savesList)
        {
            // One-of-many selection: the clicked row gets state 1 and every other row gets 0,
            // which is the mark SelectedSave reads.
            foreach (ListButton item in savesList.Items) item.ButtonState = item.ButtonID == id ? 1 : 0;
        }
        else mainClass.PrepareFirstRunWindowSelect(list == fric_langs ? 0 : 1, list, int.Parse(id));
    }

    private void ListButton_MouseEnter(object sender, MouseEventArgs e)
    {
        Button row = (Button)sender;
        // Hovering previews a row's description without selecting it; wiki rows do the same on
        // hover as on a click.
        ItemsControl list = ItemsControl.ItemsControlFromItemContainer(row.TemplatedParent);
        // Category rows carry no package, so their ID does not parse.
        if (list == ic && int.TryParse((string)row.Tag, out int id)) mainClass.ParseDescription(mainClass.sharedFunctions.Packages[id]);
        else if (list == wic) mainClass.WikiParseDescription(row);
        else if (list == savesList) mainClass.SavesParseDescription(int.Parse((string)row.Tag));
    }

    // The controls' Tag holds the key that UIHelpDescriptions reads.
    private void Help_MouseEnter(object sender, MouseEventArgs e) => mainClass.UIHelpDescriptions((string)((FrameworkElement)sender).Tag);

    /// <summary>
    /// Called with no key when the pointer leaves a control that has help.
    /// </summary>
    private void Help_MouseLeave(object sender, MouseEventArgs e) => mainClass.UIHelpDescriptions();

    /// <summary>
    /// Runs on every change to the search box, typed or pasted.
    /// </summary>
    private void Search_input_TextChanged(object sender, TextChangedEventArgs e) => mainClass.SearchPackages(search_input);

    /// <summary>
    /// Passes an empty action and true; choosing the file is left to MainClass.SelectPatchFile.
    /// </summary>
    private void FatPath_Click(object sender, RoutedEventArgs e) => mainClass.SelectPatchFile(() => { }, true);

    private void Button_run_Click(object sender, RoutedEventArgs e) => mainClass.RunTheGame();

    private void Button_clear_Click(object sender, RoutedEventArgs e) => mainClass.LoadPackages(true);

    private void Button_restore_Click(object sender, RoutedEventArgs e) => mainClass.RestorePatchFiles();

    private void Button_pack_Click(object sender, RoutedEventArgs e) => mainClass.Pack();

    private void Button_conflicting_Click(object sender, RoutedEventArgs e) => mainClass.ShowConflictingPackages(false);

    private void Update_button_Click(object sender, RoutedEventArgs e) => mainClass.Updater(false, update_button);

    private void ExpandButton_Click(object sender, RoutedEventArgs e) => mainClass.ExpandMenuToggle(expandButton, expandMenu);

    private void Button_preset_Click(object sender, RoutedEventArgs e) => mainClass.PresetImportExport(true);

    /// <summary>
    /// Opening and closing the wiki pass the same two panels and differ only in the flag; the saves
    /// buttons below work the same way.
    /// </summary>
    private void WikiButton_Click(object sender, RoutedEventArgs e) => mainClass.WikiToggle(true, mainControls, wikiControls);

    private void Button_wclose_Click(object sender, RoutedEventArgs e) => mainClass.WikiToggle(false, mainControls, wikiControls);

    private void SavesButton_Click(object sender, RoutedEventArgs e) => mainClass.SavesToggle(true, mainControls, savesControls, savesList, lastSave, profilePathB);

    private void Button_sclose_Click(object sender, RoutedEventArgs e) => mainClass.SavesToggle(false, mainControls, savesControls, savesList, lastSave, profilePathB);

    private void ProfilePathB_Click(object sender, RoutedEventArgs e) => mainClass.SelectProfilePath(profilePathB);

    private void Button_sadd_Click(object sender, RoutedEventArgs e) => mainClass.SavesAddCurrent(savesList);

    // The selected backup is the row marked with ButtonState 1; its ButtonID is its index.
    private int SelectedSave() => savesList.Items.Cast<ListButton>().Where(b => b.ButtonState == 1).Select(b => int.Parse(b.ButtonID)).DefaultIfEmpty(-1).First();

    private void Button_suse_Click(object sender, RoutedEventArgs e)
    {
        // SelectedSave returns -1 when no row is marked, and then nothing happens.
        if (SelectedSave() >= 0) mainClass.SavesUse(SelectedSave(), lastSave);
    }

    /// <summary>
    /// Passes the index as it is, including -1 when no row is marked.
    /// </summary>
    private void Button_sdelete_Click(object sender, RoutedEventArgs e) => mainClass.SavesDelete(SelectedSave(), savesList);

    /// <summary>
    /// The installed, restore and close buttons use codes 2, 4 and 3; only 2 and 3 receive the
    /// panels to swap.
    /// </summary>
    private void Button_installed_Click(object sender, RoutedEventArgs e) => mainClass.InstalledPackagesOps(2, mainControls, installedControls);

    private void Button_irestore_Click(object sender, RoutedEventArgs e) => mainClass.InstalledPackagesOps(4);

    private void Button_iclose_Click(object sender, RoutedEventArgs e) => mainClass.InstalledPackagesOps(3, mainControls, installedControls);

    // The background and the enlarged picture both close the viewer.
    private void HeaderPictureViewer_MouseUp(object sender, MouseButtonEventArgs e) => mainClass.ShowHeaderPictureViewer(false, null);

    private void Main_DragEnter(object sender, DragEventArgs e)
    {
        // The hint text comes from MainClass for the dragged data and stays visible while the drag
        // is over the window.
        dropText.Text = mainClass.DragDropInstallFileText(e);
        dropText.Visibility = Visibility.Visible;
    }

    private void Main_DragLeave(object sender, DragEventArgs e) => dropText.Visibility = Visibility.Hidden;

    private void Main_Drop(object sender, DragEventArgs e)
    {
        // A finished drop raises no DragLeave, so the hint is hidden here too.
        dropText.Visibility = Visibility.Hidden;
        mainClass.DragDropInstallFile(e);
    }
}

/// <summary>
/// Gives the offset for a scrolling label: above 510 it shifts left by the width minus 490, so 600
/// gives -110, and below 510 it stays at 0.
/// </summary>
public class MarqueeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        return src < 510 ? 0 : -src + 490;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Returns the negated value, not the width that Convert started from.
        return -System.Convert.ToDouble(value);
    }
}

/// <summary>
/// The same idea with 530 as both limit and base: 800 gives -270, and anything narrower than 530
/// gives 0.
/// </summary>
public class MarqueeConverterSelectButton : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        return src < 530 ? 0 : -src + 530;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return -System.Convert.ToDouble(value);
    }
}

/// <summary>
/// The same idea with 610 as limit and base: a width of 700 gives -90.
/// </summary>
public class MarqueeConverterDependencyButton : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        var src = System.Convert.ToDouble(value);
        return src < 610 ? 0 : -src + 610;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return -System.Convert.ToDouble(value);
    }
}

/// <summary>
/// Turns an angle in degrees into a point on a circle of radius 60 centred at (60, 60), with 0 at
/// the top and growing clockwise on screen: 90 gives (120, 60) and 180 gives (60, 120).
/// </summary>
internal class AngleToPointConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Unboxing needs a double; a value of any other type throws.
        var angle = (double)value;
        var radius = 60.0;
        var angleInRadians = angle * (System.Math.PI / 180);
        var x = System.Math.Sin(angleInRadians) * radius + radius;
        var y = -System.Math.Cos(angleInRadians) * radius + radius;
        return new System.Windows.Point(x, y);
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // One-way only: a binding that writes back throws.
        throw new System.NotImplementedException();
    }
}

internal class AngleToIsLargeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // True past 180 degrees, where an arc from the top to this angle has to take the long way
        // round.
        return (double)value > 180;
    }

    public object ConvertBack(object value, System.Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new System.NotImplementedException();
    }
}

/// <summary>
/// A ProgressBar that also exposes Angle, animated to follow Value, so that a template can bind to
/// it.
/// </summary>
public class CircularProgressBar : System.Windows.Controls.ProgressBar
{
    public CircularProgressBar()
    {
        ValueChanged += CircularProgressBar_ValueChanged;
    }

    private void CircularProgressBar_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        var progressBar = sender as CircularProgressBar;
        var oldAngle = progressBar.Angle;
        // Value as a share of Maximum, scaled to degrees: 50 of 100 gives 179.9995. Stopping short
        // of 360 keeps a full bar's end point apart from its start point.
        var newAngle = (e.NewValue / progressBar.Maximum) * 359.999;
        // Starts from the current Angle, which during a running animation is the animated value,
        // so rapid changes carry on smoothly over 100 ms.
        var animation = new System.Windows.Media.Animation.DoubleAnimation(oldAngle, newAngle, System.TimeSpan.FromMilliseconds(100));
        progressBar.BeginAnimation(CircularProgressBar.AngleProperty, animation);
    }

    public static readonly System.Windows.DependencyProperty AngleProperty = System.Windows.DependencyProperty.Register("Angle", typeof(double), typeof(CircularProgressBar), new System.Windows.PropertyMetadata(0.0));

    public double Angle
    {
        get => (double)GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    /// <summary>
    /// Defaults to 10; nothing in this code reads it, so it is only there for a template to bind
    /// to.
    /// </summary>
    public static readonly System.Windows.DependencyProperty StrokeThicknessProperty = System.Windows.DependencyProperty.Register("StrokeThickness", typeof(double), typeof(CircularProgressBar), new System.Windows.PropertyMetadata(10.0));

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}

public class NavButton
{
    /// <summary>
    /// An attached property, so any element in the XAML can carry an image; it defaults to null.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ImageProperty =
          System.Windows.DependencyProperty.RegisterAttached("Image", typeof(System.Windows.Media.ImageSource), typeof(NavButton), new System.Windows.FrameworkPropertyMetadata(null));
    public static System.Windows.Media.ImageSource GetImage(System.Windows.DependencyObject obj)
    {
        return (System.Windows.Media.ImageSource)obj.GetValue(NavButton.ImageProperty);
    }

    public static void SetImage(System.Windows.DependencyObject obj, System.Windows.Media.ImageSource value)
    {
        obj.SetValue(NavButton.ImageProperty, value);
    }
}
