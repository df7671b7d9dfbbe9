/*
 * Code-behind for the installer's main window: it hands nearly every user action to one MainClass
 * instance and keeps bool flags for whichever overlay view is open. Window_Loaded builds MainClass
 * from the named controls and three dialog callbacks, fills the control texts through
 * Languages.GetString, and then calls InitWindow. The wiki, saves and editor flags change only
 * when those views open or close, and Window_KeyDown reads them to turn Escape and Enter into a
 * Click on the right button. Closing happens in two steps: the first Close request is cancelled
 * while the "fadeout" storyboard plays, and CloseWindow sets closeStoryBoardCompleted so that its
 * own Close goes through. The dialog helpers show headerPictureViewerBg as a dimming layer while a
 * modal dialog is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ModInstallerData;

namespace FC5ModInstaller {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Stays null until Window_Loaded runs, so every handler that uses it without a null check
        /// relies on the window having loaded first.
        /// </summary>
        MainClass mainClass;
        /// <summary>
        /// While false, MainWindow_Closing cancels each close request and plays the fade-out. Only
        /// CloseWindow sets it to true.
        /// </summary>
        private bool closeStoryBoardCompleted = false;
        /// <summary>
        /// Each view flag is set to true when its view opens and reset when it closes.
        /// Window_KeyDown is the only reader, and it uses them to pick the target of Escape and
        /// Enter.
        /// </summary>
        bool wiki = false;
        bool rewardEditor = false;
        bool weaponsEditor = false;
        bool sightsEditor = false;
        bool editor = false;
        bool saves = false;

        // Display 1 line dialog (for one input or no input needed). Dims the screen and block the mouse inputs until the user has clicked on one of the two buttons
        private bool ShowDialog(string DialogHeader,
            string DialogDescription,
            string DialogOK,
            bool DialogNOKShow = false,
            string DialogNOK = "",            // this and all next parameters are optional
            bool DialogInput = false,         //  dialog will pop up with one text edit field if this is 'true'
            bool DialogOKShow = true, bool DialogLoadingVisible = false) {
            // Shows the dimming layer behind the modal dialog. It is hidden again after ShowDialog
            // returns, whichever button was pressed.
            headerPictureViewerBg.Visibility = Visibility.Visible;
            bool? dialogResult = new InfoDialog() {
                Owner = Window.GetWindow(this),
                DialogHeader = DialogHeader,
                DialogButtonOK = DialogOK,
                DialogButtonNOK = DialogNOK,
                DialogButtonOKVisible = DialogOKShow ? Visibility.Visible : Visibility.Hidden,
                DialogButtonNOKVisible = DialogNOKShow ? Visibility.Visible : Visibility.Hidden,
                DialogInputVisible = DialogInput ? Visibility.Visible : Visibility.Hidden,
                DialogLoadingVisible = DialogLoadingVisible,
                DialogDesc = DialogDescription,
            }.ShowDialog();
            // Window.ShowDialog returns bool?, so a dialog closed without a result (null) and one
            // refused (false) both give false here.
            bool _retValue = dialogResult == true;
            headerPictureViewerBg.Visibility = Visibility.Hidden;
            return _retValue;
        }

        // Special function for showing a dialog with some loading (dot) animations,
        // the returned dialog is closed by the caller.
        private InfoDialog ShowDialogLoading(string DialogHeader, string DialogDescription, string DialogCancel = "", string DialogCancelHeader = "", string DialogCancelText = "") {
            // Does not dim the window, because the dialog is shown modelessly further down.
            InfoDialog _newDialog = new InfoDialog() {
                Owner = Window.GetWindow(this),
                DialogHeader = DialogHeader,
                DialogButtonOK = "",
                DialogButtonNOK = DialogCancel,
                DialogButtonOKVisible = Visibility.Hidden,
                // The second button cancels the work (MainClass.cancelPacking) when a label is given.
                DialogButtonNOKVisible = DialogCancel != "" ? Visibility.Visible : Visibility.Hidden,
                DialogInputVisible = Visibility.Hidden,
                DialogLoadingVisible = true,
                DialogDesc = DialogDescription,
                DialogCancelHeader = DialogCancelHeader,
                DialogCancelText = DialogCancelText,
            };
            // Show returns at once, so the caller keeps working while the loading dots animate and
            // must close the returned dialog when it is done.
            _newDialog.Show();
            return _newDialog;
        }

        // Modal dialog with one text field; input gets the typed text.
        private bool ShowInputDialog(string DialogHeader, string DialogDescription, string DialogOK, string DialogNOK, out string input) {
            headerPictureViewerBg.Visibility = Visibility.Visible;
            InfoDialog _newDialog = new InfoDialog() {
                Owner = Window.GetWindow(this),
                DialogHeader = DialogHeader,
                DialogDesc = DialogDescription,
                DialogButtonOK = DialogOK,
                DialogButtonNOK = DialogNOK,
                DialogInputVisible = Visibility.Visible,
            };
            // The return value follows the same bool? rule as ShowDialog: only an explicit true
            // counts as accepted.
            bool _retValue = _newDialog.ShowDialog() == true;
            // The typed text is read even when the user cancels, so callers must check the return
            // value before using input.
            input = _newDialog.DialogInput;
            headerPictureViewerBg.Visibility = Visibility.Hidden;
            return _retValue;
        }

        public MainWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// The first close request always lands here with the flag false, so the window stays open
        /// until the fade-out has played.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            if(!closeStoryBoardCompleted) {
                // play close animation
                Storyboard fade = FindResource("fadeout") as Storyboard;
                fade.Begin();

                // cancel close so we can run animation
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The order matters. MainClass must exist before GenerateOptionsList and the setup calls,
        /// and LoadSettings must run before FatPath is read for the fatPath label. Several language
        /// keys are shared: 26588, 34219 and 78200 label the save, close and delete buttons of both
        /// the weapon and sight editors, and 63258 serves both editor search boxes.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Initialize mainClass
            // (window handle sent and UI elements to fill)
            mainClass = new MainClass(GameType.FarCry5,
                ic,
                this,
                packageDescription,
                headerPictureViewerBg,
                headerPictureViewer,
                packageOptionScrollView,
                packageOptionHeader,
                savesButton,
                button_conflicting,
                button_pack,
                update_button,
                langEntryHeader,
                versionText,
                ShowDialog,
                ShowInputDialog,
                ShowDialogLoading
                );
            mainClass.GenerateOptionsList(packageOptionList);

            // enable blur
            mainClass.EnableBlur();

            // set up
            mainClass.ChangeUI(0);
            mainClass.LoadSettings();
            // Reads FatPath only after LoadSettings, so the label shows the stored path.
            fatPath.Content = mainClass.sharedFunctions.FatPath;
            search_input.Tag = Languages.GetString(48670);
            langEntrySettings.Content = Languages.GetString(56899);
            fatPath.Tag = Languages.GetString(47879);
            button_editor.Content = Languages.GetString(65459);
            button_run.Content = Languages.GetString(12577);
            button_clear.Content = Languages.GetString(90202);
            button_restore.Content = Languages.GetString(51365);
            button_pack.Content = Languages.GetString(53162);
            langEntryHeader.Text = Languages.GetString(52202);
            button_wclose.Content = Languages.GetString(94495);
            langEntryNameHeader.Header = Languages.GetString(56695);
            button_resave.Content = Languages.GetString(89860);
            button_reclose.Content = Languages.GetString(18687);
            packageInstallText.Text = Languages.GetString(77517);
            button_redelete.Content = Languages.GetString(14999);
            langEntryNameHeaderW.Header = Languages.GetString(98681);
            button_wesave.Content = Languages.GetString(26588);
            button_weclose.Content = Languages.GetString(34219);
            button_wedelete.Content = Languages.GetString(78200);
            buttonEditor1.Content = Languages.GetString(11573);
            buttonEditor2.Content = Languages.GetString(93213);
            buttonEditor3.Content = Languages.GetString(63705);
            button_sisave.Content = Languages.GetString(26588);
            button_siclose.Content = Languages.GetString(34219);
            button_sidelete.Content = Languages.GetString(78200);
            buttonEditorBack.Content = Languages.GetString(88327);
            langEntrySelEditor.Text = Languages.GetString(75226);
            rewardsListSearch.Tag = Languages.GetString(63258);
            weaponsListSearch.Tag = Languages.GetString(63258);
            update_button.Content = Languages.GetString(87025);
            savesButton.Content = Languages.GetString(47110);
            button_sadd.Content = Languages.GetString(45630);
            button_suse.Content = Languages.GetString(27583);
            button_sdelete.Content = Languages.GetString(88024);
            button_sclose.Content = Languages.GetString(94495);

            // Selects the patch file, reads the arguments, loads the wiki and the packages.
            mainClass.InitWindow(wic);
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            // The first layout comes before Loaded, when mainClass is not made yet.
            mainClass?.ResizeWindow();
        }

        /// <summary>
        /// DragMove throws unless the left button is down, so only a left press starts a window
        /// drag.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            if(e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
        /// <summary>
        /// Sets the flag first so that Close below passes MainWindow_Closing without being
        /// cancelled again.
        /// </summary>
        private void CloseWindow(object sender, EventArgs e) {
            closeStoryBoardCompleted = true;
            mainClass.CloseWindow();
            this.Close();
        }

        private void FatPath_Click(object sender, RoutedEventArgs e) {
            // The lambda is handed to SelectPatchFile to refresh the fatPath label from FatPath.
            mainClass.SelectPatchFile(() => fatPath.Content = mainClass.sharedFunctions.FatPath, true);
        }

#region button_click_events_for_app_mainwindow_buttons_topbar
        /// <summary>
        /// Close goes through MainWindow_Closing, so the exit button also plays the fade-out
        /// instead of closing at once.
        /// </summary>
        private void Button_exit_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e) {
            this.WindowState = WindowState.Minimized;
        }
#endregion

        private void Button_run_Click(object sender, RoutedEventArgs e) {
            mainClass.RunTheGame();
        }
        /// <summary>
        /// Shortcuts are ignored while any search box has focus, so typing R, F, C, P or Enter
        /// there edits the text instead. They are also ignored while the dimming layer is up, which
        /// covers modal dialogs, the picture viewer and a drag hovering over the window.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {

            // Enter/Esc

            if(search_input.IsFocused || weaponsListSearch.IsFocused || rewardsListSearch.IsFocused)
                return;

            // if in picture viewer
            if(headerPictureViewerBg.Visibility == Visibility.Visible) return;

            switch(e.Key) {
                // Escape closes the innermost open view first, in this order: wiki, saves, reward editor,
                // weapon editor, sight editor, editor selection. With none open, it presses the close button,
                // which starts the fade-out close.
                case Key.Escape:
                    if(wiki) {
                        button_wclose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(saves) {
                        button_sclose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(rewardEditor) {
                        button_reclose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(weaponsEditor) {
                        button_weclose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(sightsEditor) {
                        button_siclose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(editor) {
                        buttonEditorBack.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else {
                        closeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                    break;
                // Enter for Save
                case Key.Enter:
                    // Enter saves in the first open editor: reward, then weapon, then sight. With
                    // none of them open it presses pack, even while the wiki or saves view is
                    // shown.
                    if(rewardEditor) {
                        button_resave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(weaponsEditor) {
                        button_wesave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else
                    if(sightsEditor) {
                        button_sisave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } else {
                        button_pack.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                    break;
                // The single-letter shortcuts press their button no matter which view is open.
                case Key.R:
                    button_editor.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                case Key.F:
                    button_run.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                case Key.C:
                    button_clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
                case Key.P:
                    button_restore.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    break;
            }
        }

        /// <summary>
        /// Package rows carry their index into sharedFunctions.Packages as a Tag string. A tag like
        /// "category-3" does not parse, so hovering a category row neither focuses it nor changes
        /// the description.
        /// </summary>
        private void Button_MouseEnter(object sender, MouseEventArgs e) {
            Button button = sender as Button;

            // is index
            if(!Int32.TryParse(button.Tag as String, out int itemIndex))
                return;

            button.Focus();
            // Focusing on hover moves keyboard focus to the row the mouse is over.
            mainClass.ParseDescription(mainClass.sharedFunctions.Packages[itemIndex]);
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e) {
        }

        /// <summary>
        /// Category and package rows share this handler. Tag "category-3" gives Substring(9) = "3"
        /// and calls ListItemCategory(3), then fails TryParse on the full tag and returns. Tag "5"
        /// skips the category branch and calls ListItemSelect(5).
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            Button button = sender as Button;

            // A category row ("category-" + its index) collapses or expands
            if((button.Tag as String).StartsWith("category-"))
                mainClass.ListItemCategory(int.Parse((button.Tag as String).Substring(9)));

            // is index
            if(!Int32.TryParse(button.Tag as String, out int itemIndex))
                return;

            mainClass.ListItemSelect(itemIndex);
        }

#region button_events_for_app_functions
        /// <summary>
        /// Enter, when no editor is open, also reaches this handler through a raised Click.
        /// </summary>
        private void Button_pack_Click(object sender, RoutedEventArgs e) {
            mainClass.Pack();
        }

        private void Button_clear_Click(object sender, RoutedEventArgs e) {
            // This is the same loader used at startup, called with true instead of false; it saves
            // the settings itself once the reload is done.
            mainClass.LoadPackages(true);
        }
        private void Button_restore_Click(object sender, RoutedEventArgs e) {
            mainClass.RestorePatchFiles();
        }
        /// <summary>
        /// Runs on every keystroke and passes the TextBox itself, not its text, to MainClass.
        /// </summary>
        private void Search_input_TextChanged(object sender, TextChangedEventArgs e) {
            mainClass.SearchPackages(search_input);
        }

        /// <summary>
        /// Hovering focuses the search box, which also switches off the keyboard shortcuts in
        /// Window_KeyDown until focus moves elsewhere.
        /// </summary>
        private void Search_input_MouseEnter(object sender, MouseEventArgs e) {
            (sender as TextBox).Focus();
            mainClass.UIHelpDescriptions("search_field");
        }
        /// <summary>
        /// The button's Tag is the key for the help text, so each hoverable button needs a Tag.
        /// </summary>
        private void Button_editor_MouseEnter(object sender, MouseEventArgs e) {
            Button button = sender as Button;
            button.Focus();
            mainClass.UIHelpDescriptions(button.Tag.ToString());
        }
        /// <summary>
        /// An empty key is sent when the pointer leaves, the same as in FatPath_MouseLeave and
        /// TextBox_MouseLeave.
        /// </summary>
        private void Button_editor_MouseLeave(object sender, MouseEventArgs e) {
            mainClass.UIHelpDescriptions("");
        }
        private void FatPath_MouseEnter(object sender, MouseEventArgs e) {
            (sender as Button).Focus();
            mainClass.UIHelpDescriptions("fat_path");
        }
        private void FatPath_MouseLeave(object sender, MouseEventArgs e) {
            mainClass.UIHelpDescriptions("");
        }
        private void Button_conflicting_Click(object sender, RoutedEventArgs e) {
            mainClass.ShowConflictingPackages(false);
        }
        private void Update_button_Click(object sender, RoutedEventArgs e) {
            // The button is passed in as well, alongside the one MainClass already got in its
            // constructor.
            mainClass.Updater(false, update_button);
        }
        /// <summary>
        /// The background rectangle and the enlarged image both route MouseUp here, so clicking
        /// either one closes the viewer. The description's header pictures open it (MainClass).
        /// </summary>
        private void HeaderPictureViewerBg_MouseUp(object sender, MouseButtonEventArgs e) {
            // Passing false with no picture asks MainClass to hide the viewer.
            mainClass.ShowHeaderPictureViewer(false, null);
        }
#endregion
#region Wiki
        /// <summary>
        /// The flag is set only after the toggle, so Escape closes the wiki first from now on.
        /// </summary>
        private void WikiButton_Click(object sender, RoutedEventArgs e) {
            mainClass.WikiToggle(true, mainControls, wikiControls);
            wiki = true;
        }

        private void Button_wclose_Click(object sender, RoutedEventArgs e) {
            mainClass.WikiToggle(false, mainControls, wikiControls);
            wiki = false;
        }

        private void wButton_MouseEnter(object sender, MouseEventArgs e) {
            Button button = sender as Button;
            button.Focus();
            mainClass.WikiParseDescription(button);
        }
#endregion
#region Editors
        /// <summary>
        /// Only shows the editor selection panel. The chosen editor opens later in
        /// buttonsEditor_Click, once the buttonsEditorOut animation has finished.
        /// </summary>
        private void Button_editor_Click(object sender, RoutedEventArgs e) {
            mainControls.Visibility = Visibility.Hidden;
            selectEditorControls.Visibility = Visibility.Visible;
            packageDescription.Visibility = Visibility.Hidden;
            editor = true;
            Storyboard fadeIn = FindResource("buttonsEditorIn") as Storyboard;
            fadeIn.Begin();
        }

        private void Button_resave_Click(object sender, RoutedEventArgs e) {
            mainClass.RewardEditorSave(rewardsList);
        }

        private void rewardsListSearch_TextChanged(object sender, TextChangedEventArgs e) {
            mainClass.RewardEditorSearch(rewardsList, rewardsListSearch.Text);
        }

        /// <summary>
        /// Clearing the search text first raises rewardsListSearch_TextChanged, so the list is
        /// searched with "" before RewardEditorClose runs.
        /// </summary>
        private void Button_reclose_Click(object sender, RoutedEventArgs e) {
            rewardsListSearch.Text = "";
            mainClass.RewardEditorClose(mainControls, rewardEditorControls, rewardsList);
            rewardEditor = false;
        }

        /// <summary>
        /// Same order as the reward editor: reset the search text, close through MainClass, then
        /// clear the flag.
        /// </summary>
        private void button_weclose_Click(object sender, RoutedEventArgs e) {
            weaponsListSearch.Text = "";
            mainClass.WeaponEditorClose(mainControls, weaponsEditorControls, weaponsList);
            weaponsEditor = false;
        }

        private void button_wesave_Click(object sender, RoutedEventArgs e) {
            mainClass.WeaponEditorSave(weaponsList);
        }

        private void weaponsListSearch_TextChanged(object sender, TextChangedEventArgs e) {
            mainClass.WeaponEditorSearch(weaponsList, weaponsListSearch.Text);
        }

        /// <summary>
        /// Forces numeric editor cells to hold an Int32. "" becomes "0", and so does "12a" or
        /// "99999999999", which overflows Int32. "-5" parses and is kept. Assigning Text here
        /// raises this handler once more, but "0" parses, so the nested call changes nothing.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e) {
            TextBox textBox = (TextBox)sender;
            // If it's just empty, then change that into '0'.
            if(textBox.Text == "") {
                textBox.Text = "0";
            }
            // If it's not a number, convert it into '0'.
            if(!Int32.TryParse(textBox.Text, out _)) {
                textBox.Text = "0";
            }
        }

        #region drag_drop
        /// <summary>
        /// Hides the hint and the dimming layer before handing the drop event to MainClass, so the
        /// overlay does not stay up while the file is installed.
        /// </summary>
        private void main_Drop(object sender, DragEventArgs e) {
            packageInstallText.Visibility = Visibility.Hidden;
            headerPictureViewerBg.Visibility = Visibility.Hidden;
            mainClass.DragDropInstallFile(e);
        }
        /// <summary>
        /// Reuses the dimming layer as the drop overlay, which also blocks the keyboard shortcuts
        /// during the drag.
        /// </summary>
        private void Grid_DragEnter(object sender, DragEventArgs e) {
            packageInstallText.Visibility = Visibility.Visible;
            headerPictureViewerBg.Visibility = Visibility.Visible;
        }
        private void Grid_DragLeave(object sender, DragEventArgs e) {
            packageInstallText.Visibility = Visibility.Hidden;
            headerPictureViewerBg.Visibility = Visibility.Hidden;
        }
        #endregion
        /// <summary>
        /// The editor is chosen only after the buttonsEditorOut animation completes. Until then,
        /// editor stays true and Escape still means Back.
        /// </summary>
        private void buttonsEditor_Click(object sender, RoutedEventArgs e) {
            Storyboard fade = FindResource("buttonsEditorOut") as Storyboard;
            // Declared as null first so the lambda can refer to itself and unsubscribe. Each click
            // adds one handler, and it removes itself after running once.
            EventHandler completedHandler = null;

            completedHandler = (object d, EventArgs f) => {
                fade.Stop();
                fade.Completed -= completedHandler;

                // Hide control panel
                selectEditorControls.Visibility = Visibility.Hidden;
                editor = false;

                // Get button Tag
                int tag = int.Parse((string)(sender as Button).Tag);

                switch(tag) {
                    case 0: // Reward Editor
                        mainClass.RewardEditorInit(rewardsList, mainControls, rewardEditorControls);
                        rewardEditor = true;
                        break;
                    case 1: // Weapon Editor
                        mainClass.WeaponEditorInit(weaponsList, mainControls, weaponsEditorControls);
                        weaponsEditor = true;
                        break;
                    case 2: // Sight Editor
                        mainClass.SightEditorInit(sightsList, mainControls, sightsEditorControls);
                        sightsEditor = true;
                        break;
                    // Undoes what Button_editor_Click hid: the main controls and the package
                    // description.
                    case 10: // Back button
                        mainControls.Visibility = Visibility.Visible;
                        packageDescription.Visibility = Visibility.Visible;
                        break;
                }
            };

            fade.Completed += completedHandler;
            fade.Begin();
        }
        private void buttonsEditor_MouseEnter(object sender, MouseEventArgs e) {
            (sender as Button).Focus();
        }
        /// <summary>
        /// The TextBox Tag is the column key whose description goes to editorListColumnDesc.
        /// MouseLeave clears it with "".
        /// </summary>
        private void TextBox_MouseEnter(object sender, MouseEventArgs e) {
            TextBox textBox = sender as TextBox;
            mainClass.EditorSetColumnDesc((string)textBox.Tag, editorListColumnDesc);
        }
        private void TextBox_MouseLeave(object sender, MouseEventArgs e) {
            mainClass.EditorSetColumnDesc("", editorListColumnDesc);
        }
        private void button_redelete_Click(object sender, RoutedEventArgs e) {
            mainClass.RewardEditorDelete(mainControls, rewardEditorControls, rewardsList);
            // Delete closes the editor only when the package existed and the user confirmed.
            rewardEditor = rewardEditorControls.Visibility == Visibility.Visible;
        }
        /// <summary>
        /// As with the reward editor, the flag follows whether the weapon editor panel is still
        /// visible after the delete.
        /// </summary>
        private void button_wedelete_Click(object sender, RoutedEventArgs e) {
            mainClass.WeaponEditorDelete(mainControls, weaponsEditorControls, weaponsList);
            weaponsEditor = weaponsEditorControls.Visibility == Visibility.Visible;
        }
        private void button_sisave_Click(object sender, RoutedEventArgs e) {
            mainClass.SightEditorSave(sightsList);
        }
        /// <summary>
        /// Same rule for the sight editor: the flag stays true if the delete left the panel open.
        /// </summary>
        private void button_sidelete_Click(object sender, RoutedEventArgs e) {
            mainClass.SightEditorDelete(mainControls, sightsEditorControls, sightsList);
            sightsEditor = sightsEditorControls.Visibility == Visibility.Visible;
        }
        /// <summary>
        /// Unlike the other two close handlers, there is no sight search box to reset here.
        /// </summary>
        private void button_siclose_Click(object sender, RoutedEventArgs e) {
            mainClass.SightEditorClose(mainControls, sightsEditorControls, sightsList);
            sightsEditor = false;
        }
        #endregion
        #region Saves
        // The selected backup is the row marked with ButtonState 1; its ButtonID is its index.
        private int SavesSelected() {
            // Returns the first row with ButtonState 1, or -1 when none is marked. ButtonID must
            // be an integer string, or int.Parse throws.
            foreach(ModInstallerData.ListButton lb in savesList.Items)
                if(lb.ButtonState == 1) return int.Parse(lb.ButtonID);
            return -1;
        }
        /// <summary>
        /// Once the flag is set, Escape closes the saves view before any editor.
        /// </summary>
        private void SavesButton_Click(object sender, RoutedEventArgs e) {
            mainClass.SavesToggle(true, mainControls, savesControls, savesList, savesLastSlot, profilePathButton);
            saves = true;
        }
        private void Button_sclose_Click(object sender, RoutedEventArgs e) {
            // Started with -saves, the window holds only the saves manager.
            if(mainClass.OnlySaves) { this.Close(); return; }
            mainClass.SavesToggle(false, mainControls, savesControls, savesList, savesLastSlot, profilePathButton);
            saves = false;
        }
        /// <summary>
        /// Marks the row whose ButtonID equals the clicked Tag and clears all the others. For Tag
        /// "2", only the row with ID "2" gets state 1, so a single selection holds as long as IDs
        /// are unique.
        /// </summary>
        private void SavesItem_Click(object sender, RoutedEventArgs e) {
            foreach(ModInstallerData.ListButton lb in savesList.Items)
                lb.ButtonState = lb.ButtonID == (sender as Button).Tag as string ? 1 : 0;
        }
        /// <summary>
        /// The Tag is parsed as the backup index, the same number stored as ButtonID.
        /// </summary>
        private void SavesItem_MouseEnter(object sender, MouseEventArgs e) {
            mainClass.SavesParseDescription(int.Parse((sender as Button).Tag as string));
        }
        private void Button_sadd_Click(object sender, RoutedEventArgs e) {
            mainClass.SavesAddCurrent(savesList);
        }
        private void Button_suse_Click(object sender, RoutedEventArgs e) {
            // Scans the list twice. The guard skips SavesUse when nothing is selected (-1).
            if(SavesSelected() >= 0) mainClass.SavesUse(SavesSelected(), savesLastSlot);
        }
        private void Button_sdelete_Click(object sender, RoutedEventArgs e) {
            // The selection goes to SavesDelete as is, including -1 when no row is marked.
            mainClass.SavesDelete(SavesSelected(), savesList);
        }
        /// <summary>
        /// The button is passed in so MainClass can update it with the chosen profile path.
        /// </summary>
        private void ProfilePath_Click(object sender, RoutedEventArgs e) {
            mainClass.SelectProfilePath(profilePathButton);
        }
        #endregion
    }
}
