/*
 * Main window of a WPF pin-multiplexing design editor. At construction it deserializes the chip
 * descriptions embedded as XML resources, fills the Device menu with one entry per chip and
 * package, and restores the last view mode, code style and auto-update choice from the application
 * settings. Choosing a device builds a fresh ChipViewModel, held in the ChipModel property, that
 * every other handler works through, and binds it to the signal tree, pad grid, voltage list and
 * design document. Open, both Import commands and device selection share one pattern: ask to save
 * a dirty design, then load, with IsDesignDirty and DesignFilename together driving the title,
 * Save versus Save As and the default file names. The remaining handlers print through XPS, drag
 * signals between instances in the tree, edit names in place, and map a pointer height on an
 * overview ruler onto the flattened tree.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Xps;
using System.Xml;
using System.Xml.Serialization;

using Microsoft.Win32;

using EVDERIA;
using Utils;

namespace IOMux
{
    /// <summary>
    /// Interaction logic for mainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Relative pack URIs of the chip description resources read by the constructor. Each must
        /// deserialize to a ChipModel with a unique Description, because the descriptions become
        /// keys of ChipDataDictionary and SortedDictionary.Add throws on a duplicate key.
        /// </summary>
        private static string[] XmlDataArray = new string[] {
                                                                "chipData/i.MX6DQ.chipdata.xml" ,
                                                                "chipData/i.MX6SDL.chipdata.xml",
                                                                "chipData/i.MX6SL.chipdata.xml" 
                                                            } ;

        /// <summary>
        /// Keyed by ChipModel.Description and kept sorted by that key, so the Device menu lists
        /// chips in description order rather than in XmlDataArray order. The same ChipModel
        /// instances are later stored in menu item tags and become CurrentChipData, so state set on
        /// them, such as Package, stays on the shared object.
        /// </summary>
        public SortedDictionary<string, ChipModel> ChipDataDictionary = new SortedDictionary<string, ChipModel>();
        /// <summary>
        /// Cleared by the first Window_Activated call, so the saved window bounds are applied once
        /// and later activations leave the user's moves alone.
        /// </summary>
        private bool FirstActivation = true;

        #region Constructor / InitializeComponent

        public MainWindow()
        {
            // Must come first: the rest of the constructor reads named controls such as MainMenu
            // and MenuItemView, which exist only after the XAML has been loaded.
            InitializeComponent();

            // One serializer is built and reused for every chip file, since all of them share the
            // same ChipModel root type.
            XmlSerializer ser = new XmlSerializer(typeof(ChipModel));

            foreach (string file in XmlDataArray)
            {
                ChipModel chipModel = null;
                try
                {
                    // LinkPadsAndRegisters runs inside the same try as the deserialization, so an
                    // error in either step is reported through the message box below.
                    chipModel = ser.Deserialize(Application.GetResourceStream(new Uri(file, UriKind.Relative)).Stream) as ChipModel;
                    chipModel.LinkPadsAndRegisters();
                }
                catch (Exception ce)
                {
                    MessageBox.Show(ce.Message);
                }
                // A chip that failed to load stops the constructor. Later files are not read, and
                // the Device menu, the restored view and code settings, and the menu states set at
                // the end are all skipped for this window.
                if (chipModel == null)
                {
                    MessageBox.Show("Failed to open file " + file + ".");
                    return;
                }
                ChipDataDictionary.Add(chipModel.Description, chipModel);
            }

            // Index 1 is the second top-level menu, and each chip adds one item per package. The
            // header is chip.ToString() plus a space and the package name, and the Tag holds the
            // chip itself. MenuItem_Device_Click finds the package again by matching the end of
            // this header, so within one chip no package name may end another package's name.
            System.Windows.Controls.MenuItem devMenu = MainMenu.Items[1] as System.Windows.Controls.MenuItem;

            foreach (ChipModel chip in ChipDataDictionary.Values)
            {
                foreach (ChipModel.PackageData package in chip.PackageList.Packages)
                {
                    System.Windows.Controls.MenuItem menuItem = new System.Windows.Controls.MenuItem();
                    menuItem.Header = chip.ToString() + " " + package.Name;
                    menuItem.Tag = chip;
                    devMenu.Items.Add(menuItem);
                }
            }

            // restore view mode saved in the settings...
            ViewMode = Properties.Settings.Default.LastViewMode;
            // Checks the first View menu item whose Tag equals the saved mode and stops there. The
            // unboxing cast means every item reached before the match must carry a DataViewMode
            // tag, whereas MenuItem_View_Click skips items without a tag.
            foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemView.Items)
            {
                if ((DataViewMode)menuItem.Tag == ViewMode)
                {
                    menuItem.IsChecked = true;
                    break;
                }
            }

            // restore code style saved in the settings...
            CodeStyle = Properties.Settings.Default.LastCodeStyle;
            // Same restore for the Code menu: the first item whose CodeStyles tag equals the saved
            // style is checked, and every item before it must carry a CodeStyles tag.
            foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemCode.Items)
            {
                if ((CodeStyles)menuItem.Tag == CodeStyle)
                {
                    menuItem.IsChecked = true;
                    break;
                }
            }

            // Code generation needs a device; MenuItem_Device_Click enables this item once a chip
            // is chosen.
            GenerateCodeMenuItem.IsEnabled = false;
            // The auto-update setting saved by Window_Closing sets the check mark. The manual
            // Update Conflicts item is offered only while automatic detection is off, and
            // MenuItem_View_DetectConflicts_Click keeps the two in step afterwards.
            AutoDetectMenuItem.IsChecked = Properties.Settings.Default.AutoUpdate;
            UpdateConflictsMenuItem.IsEnabled = !AutoDetectMenuItem.IsChecked;
        }

        #endregion // CONSTRUCTOR / INITIALIZECOMPONENT

        #region INotifyPropertyChanged Members
        /* This defines a private method called OnPropertyChanged that takes a string of the 
         * property name as a paramenter. From there we only have to call OnPropertyChanged 
         * everytime one of the observable properties change in the value, and the handler 
         * has a reference for what property changed. The framework takes care of the rest! */
        private void OnPropertyChanged(string prop)
        {
            // Raises nothing when no handler is attached; Window_Loaded uses it to announce
            // AutoUpdate once the window has loaded.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion // INotifyPropertyChanged Members

        #region Properties/Fields
        /// <summary>
        /// Window-level choice of data view mode. It is restored from settings in the constructor,
        /// saved in Window_Closing, and copied into each new ChipViewModel, and into the current
        /// one when the View menu changes.
        /// </summary>
        private DataViewMode ViewMode { get; set; }
        /// <summary>
        /// Same role as ViewMode, for the generated code style, driven by the Code menu.
        /// </summary>
        private CodeStyles CodeStyle { get; set; }

        /// <summary>
        /// The chip chosen in the Device menu, with its Package set at selection time. It stays
        /// null until then, and code generation reads its Description for the default file name.
        /// </summary>
        public ChipModel CurrentChipData { get; private set; }

        /// <summary>
        /// View model for the current device, recreated on every device selection, so any previous
        /// design state is dropped with it. It is null until a device is chosen, which is why most
        /// handlers below check it first.
        /// </summary>
        private ChipViewModel ChipModel { get; set; }

        /// <summary>
        /// Full path of the file the design was opened from, saved to or imported from. Empty means
        /// untitled: Save then goes to Save As, and the default file names come from the chip,
        /// package and board fields.
        /// </summary>
        private string DesignFilename { get; set; }

        /// <summary>
        /// Every assignment, even of the same value, rebuilds the window title, so DesignFilename
        /// must be set before the flag for the title to show the new name. For example, with
        /// DesignFilename board.xml and the flag true the title is "IO Mux - board.xml *"; with no
        /// file name and the flag false it is "IO Mux - &lt;untitled&gt; ".
        /// </summary>
        public bool IsDesignDirty
        {
            get { return this._IsDesignDirty; }
            set
            {
                this._IsDesignDirty = value;
                this.Title = string.Format(
                    "IO Mux - {0}{1}",
                    (string.IsNullOrEmpty(this.DesignFilename)) ? "<untitled> " : this.DesignFilename,
                    (this._IsDesignDirty) ? " *" : string.Empty);
            }
        }
        private bool _IsDesignDirty = false;

        /// <summary>
        /// Text built from the executing assembly's version number. Open shows it beside the
        /// version recorded in an older design file, and it is empty if the assembly carries no
        /// version.
        /// </summary>
        public string Version
        {
            get
            {
                string result = string.Empty;

                // Get the version from the current (executing) main assembly.
                // Developed this way to support the Application and the BrowserApplication.
                System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    result = string.Format("IOMux Tool (IOMux.exe) version {0}", version);
                }

                return result;
            }
        }

        #endregion //  Properties/Fields

        #region Search Box

        /// <summary>
        /// Cache for TreeViewScrollViewer. It stays null until a lookup succeeds, so a failed
        /// lookup is retried on the next access.
        /// </summary>
        private ScrollViewer _TreeViewScrollViewer;

        /// <summary>
        /// Walks two levels down the tree view's visual tree, taking the first child each time, and
        /// expects a ScrollViewer there. This depends on the control template; ScrollIfNeeded does
        /// nothing when the result is not a ScrollViewer.
        /// </summary>
        private ScrollViewer TreeViewScrollViewer
        {
            get
            {
                if (this._TreeViewScrollViewer == null)
                {
                    DependencyObject dependencyObject = System.Windows.Media.VisualTreeHelper.GetChild(this.PeripheralTreeViewCtrl, 0);
                    if (dependencyObject != null)
                    {
                        this._TreeViewScrollViewer = System.Windows.Media.VisualTreeHelper.GetChild(dependencyObject, 0) as ScrollViewer;
                    }
                }
                return this._TreeViewScrollViewer;
            }
        }

        /// <summary>
        /// Ignored until a device is chosen. The match state is updated from the box text first and
        /// the overview ruler is refreshed after it, so the ruler is drawn from the new matches.
        /// </summary>
        private void SearchControl_TextChanged(object sender, RoutedEventArgs e)
        {
            if (this.ChipModel == null)
                return;

            SearchTextBox stb = sender as SearchTextBox;
            ChipModel.UpdateMatched(stb.Text);

            ChipModel.UpdateOverviewRuler();
        }

        #endregion // SEARCH BOX

        #region Form Events

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Choosing Yes saves before closing; a cancelled Save As leaves the design dirty and
            // keeps the window open, as the device, open and import paths do.
            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Save is called with null arguments, so an untitled design is offered Save As
                    // in the XML design format. The dirty flag afterwards tells whether the user
                    // actually saved.
                    SaveCommand_Executed(null, null);

                    // If save cancelled as-well then also cancel the close.
                    if (IsDesignDirty)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // RestoreBounds holds the normal-state position and size even when the window is
            // maximized or minimized, so the next start reopens at a usable size. These settings
            // are written only when the close goes ahead.
            IOMux.Properties.Settings.Default.WindowPosition = this.RestoreBounds;
            // Width of the tree column as a GridLength; Window_Loaded puts it back.
            IOMux.Properties.Settings.Default.SplitterPosition = this.TreeColumWidth.Width;
            IOMux.Properties.Settings.Default.LastViewMode = this.ViewMode;
            IOMux.Properties.Settings.Default.LastCodeStyle = this.CodeStyle;
            // The auto-update state is read from the menu check mark, so it is saved even when no
            // device was ever chosen.
            IOMux.Properties.Settings.Default.AutoUpdate = this.AutoDetectMenuItem.IsChecked;
            IOMux.Properties.Settings.Default.Save();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // this event is called every time the application window becomes active
            // process it only the very first time...
            if (!FirstActivation)
            {
                return;
            }
            FirstActivation = false;

            try
            {
                // update the window location and size with the last values...
                Rect lastLocSize = IOMux.Properties.Settings.Default.WindowPosition;

                // An all-zero rectangle is treated as no saved bounds, and the size set in XAML is
                // kept. Any error while reading or applying the saved bounds is swallowed by the
                // catch below, leaving the window where the system placed it.
                if (lastLocSize != new Rect(0, 0, 0, 0))
                {
                    this.Top = lastLocSize.Top;
                    this.Left = lastLocSize.Left;
                    this.Width = lastLocSize.Width;
                    this.Height = lastLocSize.Height;
                }
            }
            catch (System.Exception) { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The splitter width saved by Window_Closing is applied once the window has loaded.
            TreeColumWidth.Width = IOMux.Properties.Settings.Default.SplitterPosition;

            // Announces AutoUpdate to any binding on the window.
            OnPropertyChanged("AutoUpdate");
        }

        #endregion // FORM EVENTS

        #region File Menu

        private void CloseCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Closing goes through Window_Closing, so the unsaved-changes prompt and the settings
            // save happen here as well.
            this.Close();
        }

        #endregion // FILE MENU

        #region Device Menu

        /// <summary>
        /// Called from the Device menu and also directly by Open and both Import commands. Those
        /// pass a null sender and event args whose source is the matching menu item; only
        /// OriginalSource is read, so both paths behave the same. When the design is dirty it asks
        /// to save first, and returns if the user cancels either the prompt or the save.
        /// </summary>
        private void MenuItem_Device_Click(object sender, RoutedEventArgs e)
        {
            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveCommand_Executed(null, null);

                    // If save cancelled as-well then also cancel the device change.
                    if (IsDesignDirty)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // A new device starts an untitled design that counts as unsaved. The name is cleared
            // before the flag is set so the title shows untitled, and Open clears the flag again
            // after loading.
            DesignFilename = string.Empty;
            IsDesignDirty = true;

            // Unchecks every device entry and then checks the chosen one, so exactly one device
            // shows as selected.
            foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemDevice.Items)
            {
                menuItem.IsChecked = false;
            }

            System.Windows.Controls.MenuItem receiver = e.OriginalSource as System.Windows.Controls.MenuItem;
            receiver.IsChecked = true;

            this.CurrentChipData = receiver.Tag as ChipModel;
            // Single picks the one package whose name ends the item header; for example, a header
            // ending in " P2" selects package "P2". It throws if no package name matches or if
            // more than one does.
            this.CurrentChipData.Package = this.CurrentChipData.PackageList.Packages.Single(p => ((string)receiver.Header).EndsWith(p.Name));

            // A fresh view model is built for each selection from the current view mode,
            // auto-update state and code style.
            this.ChipModel = new ChipViewModel(this.CurrentChipData, this.ViewMode, this.AutoDetectMenuItem.IsChecked, this.CodeStyle);

            // The tree gets a one-element collection, so the chip view model is its single root
            // node.
            this.PeripheralTreeViewCtrl.ItemsSource = new ObservableCollection<ChipViewModel> { this.ChipModel };
            this.DataContext = ChipModel;

            // The voltage list, pad grid and design table are rebound to the new device's data
            // here, replacing whatever the previous device showed.
            this.VoltageSettingsList.ItemsSource = this.ChipModel.PinMuxDesign.PowerSettings;

            this.PadsDataGrid.ItemsSource = CurrentChipData.BallTable.DefaultView;

            this.RegisterPanelLabel.Content = "Select Signal/Signal in the tree view on the left to access relevant registers.";

            // The view model receives the DesignTable control before UpdateDocument runs, which
            // happens only when automatic updates are on.
            this.ChipModel.DesignTable = this.DesignTable;

            // With automatic updates off, the document waits for the manual Update Conflicts
            // command.
            if (ChipModel.AutoUpdate)
            {
                ChipModel.UpdateDocument();
            }

            GenerateCodeMenuItem.IsEnabled = true;

            // Notifies bindings on CurrentChipData, which changed above without raising an event
            // of its own.
            OnPropertyChanged("CurrentChipData");
        }

        #endregion // DEVICE MENU

        #region Open/Save

        /// <summary>
        /// Asks to save a dirty design first, then reads the chosen file as a PinMuxDesign. Nothing
        /// in the current design changes until the file has been read, its version accepted and its
        /// device found.
        /// </summary>
        private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveCommand_Executed(null, null);

                    // If save cancelled as well then also cancel open.
                    if (IsDesignDirty)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "IO Mux Design files(*.xml)|*.xml|All files(*.*)|*.*";
            dlg.CheckFileExists = true;

            if (dlg.ShowDialog() == true)
            {
                PinMuxDesign design = null;
                // deserialize
                try
                {
                    XmlSerializer ser = new XmlSerializer(typeof(PinMuxDesign));
                    using (FileStream stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read))
                    {
                        design = ser.Deserialize(stream) as PinMuxDesign;
                    }
                }
                catch (Exception ce)
                {
                    // Shows the exception text; the check below then reports the failure again by
                    // file name and stops.
                    MessageBox.Show(ce.Message);
                }
                if (design == null)
                {
                    MessageBox.Show("Failed to open file " + dlg.FileName + ".");
                    return;
                }

                Version designVersion = new Version(0, 0);
                if (!string.IsNullOrEmpty(design.ToolVersion))
                {
                    System.Version.TryParse(design.ToolVersion.Substring(design.ToolVersion.LastIndexOf(' ') + 1), out designVersion);
                }

                if (designVersion == null || designVersion < new Version("3.4.0.0"))
                {
                    MessageBox.Show(string.Format("The design file you are opening was created with an earlier(pre v3.4.0.0) version of the IOMux Tool.\n\n" +
                                                  "{0}\n\n" +
                                                  "{1} - Tool Version used to create design file.\n\n" +
                                                  "{2} - Current Tool Version.\n\n" +
                                                  "\nPlease try the File -> Import menu options to load this design file.",
                                                  dlg.FileName,
                                                  string.IsNullOrEmpty(design.ToolVersion) ? "Unknown" : design.ToolVersion,
                                                  this.Version), "IOMux Tool - Design Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Selecting the device runs the full device-change path, including its own save
                // prompt, which is skipped here because the dirty flag is cleared just before it;
                // the user has answered the prompt above. Until then a cancelled dialog, or a load
                // that fails, leaves the current design and its dirty flag as they were.
                foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemDevice.Items)
                {
                    // Every Device menu item is expected to carry a ChipModel tag, and the chip is
                    // matched on its Description against the chip name stored in the design.
                    ChipModel chip = menuItem.Tag as ChipModel;
                    if (chip.Description == design.Chip)
                    {
                        IsDesignDirty = false;
                        MenuItem_Device_Click(null, new RoutedEventArgs(null, menuItem));
                        break;
                    }
                }
                // If no device matched, ChipModel still refers to any device that was open before,
                // so its chip is checked too.
                if (this.ChipModel == null || this.ChipModel.Chip != design.Chip)
                {
                    MessageBox.Show(string.Format("The {0} device is not supported in this version of the IOMux Tool.", design.Chip),
                                      "IO Mux",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Exclamation);
                    return;
                }

                // The design is loaded into the view model just created by the device selection,
                // and the tree is refreshed afterwards. The file name is stored before the flag is
                // cleared so the title shows it.
                this.ChipModel.LoadDesign(design);
                this.PeripheralTreeViewCtrl.Items.Refresh();
                DesignFilename = dlg.FileName;

                IsDesignDirty = false;
            }
        }

        /// <summary>
        /// Saves to the current file when there is one and clears the dirty flag only if SaveDesign
        /// reports success; an untitled design goes to Save As. The dirty-design prompts call this
        /// with null arguments and read IsDesignDirty afterwards to learn whether the save
        /// happened.
        /// </summary>
        private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(DesignFilename))
            {
                this.SaveAsCommand_Executed(sender, e);
            }
            else if (ChipModel.SaveDesign(DesignFilename))
            {
                IsDesignDirty = false;
            }
        }

        /// <summary>
        /// Shared by Save As and the Export menu items. The clicked item's Name selects the file
        /// type; with no menu item as source, the XML design format is used.
        /// </summary>
        private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (this.ChipModel == null)
            {
                MessageBox.Show(this, "Nothing to save.", "IO Mux", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            SaveFileDialog dlg = new SaveFileDialog();

            if (string.IsNullOrEmpty(DesignFilename))
            {
                // An untitled design gets a name from chip, package, board and revision, with
                // spaces removed from the last two. For chip "A", package "B", board "My Board"
                // and revision "Rev 1" this gives "A_B_MyBoard_Rev1.IoMuxDesign", and the
                // extension below is then appended.
                dlg.FileName = string.Format("{0}_{1}_{2}_{3}.IoMuxDesign",
                    this.ChipModel.PinMuxDesign.Chip,
                    this.ChipModel.PinMuxDesign.Package,
                    this.ChipModel.PinMuxDesign.Board.Replace(" ", ""),
                    this.ChipModel.PinMuxDesign.BoardRevision.Replace(" ", ""));
            }
            else
            {
                // Only the bare name of the current file is offered, without its folder or
                // extension.
                dlg.FileName = System.IO.Path.GetFileNameWithoutExtension(DesignFilename);
            }

            // Extension that the loop below forces onto whatever name the user types; it stays
            // ".xml" for the design format.
            string fileNameExtn = ".xml";
            System.Windows.Controls.MenuItem item = ((e == null) ? null : (e.OriginalSource as System.Windows.Controls.MenuItem));
            if (item != null)
            {
                switch (item.Name)
                {
                    case "ExportTXT":
                        // The assignment inside the expression sets fileNameExtn and appends the
                        // same extension to the proposed name.
                        dlg.FileName += fileNameExtn = ".txt";
                        dlg.Filter = "IO Mux Description files(*.txt)|*.txt|All files(*.*)|*.*";
                        break;
                    case "ExportRTF":
                        dlg.FileName += fileNameExtn = ".rtf";
                        dlg.Filter = "IO Mux Description files(*.rtf)|*.rtf|All files(*.*)|*.*";
                        break;
                    case "ExportCSV":
                        dlg.FileName += fileNameExtn = ".csv";
                        dlg.Filter = "IO Mux Description files(*.csv)|*.csv|All files(*.*)|*.*";
                        break;
                    // Any other menu item name, including Save As itself, saves the XML design.
                    default:
                        dlg.FileName += ".xml";
                        dlg.Filter = "IO Mux Design files(*.xml)|*.xml|All files(*.*)|*.*";
                        break;
                }
            }
            else
            {
                dlg.FileName += ".xml";
                dlg.Filter = "IO Mux Design files(*.xml)|*.xml|All files(*.*)|*.*";
            }
            // The dialog's own overwrite prompt is off because the loop below changes the
            // extension after the dialog closes and then asks about overwriting the final name
            // itself.
            dlg.AddExtension = true;
            dlg.OverwritePrompt = false;

            bool? dialogResult;
            // Each pass forces the expected extension onto the chosen name; for example, "out.doc"
            // typed for a CSV export becomes "out.csv" in the same folder. A new file ends the
            // loop, while an existing one asks for replacement and No reopens the dialog.
            // Cancelling the dialog ends the loop with a false result, and nothing is written.
            while ((dialogResult = dlg.ShowDialog()) == true)
            {
                string directory = System.IO.Path.GetDirectoryName(dlg.FileName);
                string filenamenoextn = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);

                filenamenoextn += fileNameExtn;

                // Joins the folder and the new name with a backslash.
                dlg.FileName = directory + @"\" + filenamenoextn;

                if (!File.Exists(dlg.FileName))
                {
                    break;
                }

                string msg = string.Format("{0} already exists.{1}Do you want to replace it?", dlg.FileName, Environment.NewLine);

                MessageBoxResult mrs = MessageBox.Show(this, msg, "Save As", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No, MessageBoxOptions.None);

                if (mrs == MessageBoxResult.No)
                    continue;

                break;
            }

            // Nothing is saved when the dialog was cancelled; the path handed to SaveDesign
            // already carries the forced extension.
            if (dialogResult == true)
            {
                bool saved = ChipModel.SaveDesign(dlg.FileName);
                if (saved)
                {
                    // SaveDesign reports success for an XML design only, so an export leaves the
                    // design file name and the dirty flag as they were.
                    DesignFilename = dlg.FileName;
                    IsDesignDirty = false;
                }
            }

        }

        /// <summary>
        /// Copies an element by writing it to XAML text and parsing that text back, so the copy is
        /// a separate object that can be placed in another tree. The copy carries the values
        /// current at the time of writing. It shows the message and returns null when parsing
        /// fails.
        /// </summary>
        private object CloneXaml(object xamlObject)
        {
            try
            {
                string savedObject = System.Windows.Markup.XamlWriter.Save(xamlObject);
                return System.Windows.Markup.XamlReader.Parse(savedObject);
            }
            catch (System.Windows.Markup.XamlParseException cce)
            {
                MessageBox.Show(cce.Message, "XamlParseException");
                return null;
            }
        }

        /// <summary>
        /// Builds a FlowDocument for printing from copies of the on-screen panels and the design
        /// text, then sends it through an XPS writer. Copies are needed because a WPF element can
        /// have only one parent, and the live panels must stay in the window.
        /// </summary>
        private void PrintCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            MemoryStream stream = new MemoryStream();
            // The design text is carried over by saving its whole range as XAML into a memory
            // stream and loading that into the new document. The position must be reset to zero
            // before loading.
            TextRange range = new TextRange(DesignTextBox.Document.ContentStart, DesignTextBox.Document.ContentEnd);
            range.Save(stream, DataFormats.Xaml);
            stream.Position = 0;
            FlowDocument doc = new FlowDocument();
            TextRange textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
            textRange.Load(stream, DataFormats.Xaml);

            // Each non-null child of the general panel is written to XAML and parsed back into a
            // new DockPanel.
            UIElement[] parentReferences = new UIElement[GeneralPanel.Children.Count];
            GeneralPanel.Children.CopyTo(parentReferences, 0);

            DockPanel generalPanel = new DockPanel();
            foreach (UIElement element in parentReferences)
            {
                if (element != null)
                {
                    string savedObject = System.Windows.Markup.XamlWriter.Save(element);
                    StringReader stringReader = new StringReader(savedObject);
                    XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings());
                    generalPanel.Children.Add((UIElement)System.Windows.Markup.XamlReader.Load(xmlReader));
                }
            }
            // The inserts build up this block order. The general panel goes first and the empty
            // page-break container follows it. The voltage panel is later inserted after the first
            // block as well. The result is: general panel, voltage settings, empty break, design
            // text, then the ball diagram added at the end.
            doc.Blocks.InsertBefore(doc.Blocks.FirstBlock, new BlockUIContainer(generalPanel));

            // An empty container with a page break before it, so the design text that follows
            // starts on a new page.
            BlockUIContainer ballDiagramParagraph = new BlockUIContainer();
            ballDiagramParagraph.BreakPageBefore = true;
            doc.Blocks.InsertAfter(doc.Blocks.FirstBlock, ballDiagramParagraph);

            // The ball diagram panel is copied the same way and appended as the last block, on a
            // page of its own.
            UIElement[] parentReferences2 = new UIElement[BallDiagramPanel.Children.Count];
            BallDiagramPanel.Children.CopyTo(parentReferences2, 0);

            DockPanel pinoutPanel = new DockPanel();
            foreach (UIElement element in parentReferences2)
            {
                if (element != null)
                {
                    string savedObject = System.Windows.Markup.XamlWriter.Save(element);
                    StringReader stringReader = new StringReader(savedObject);
                    XmlReader xmlReader = XmlReader.Create(stringReader, new XmlReaderSettings());
                    pinoutPanel.Children.Add((UIElement)System.Windows.Markup.XamlReader.Load(xmlReader));
                }
            }
            BlockUIContainer ballDiagramPg = new BlockUIContainer(pinoutPanel);
            ballDiagramPg.BreakPageBefore = true;
            doc.Blocks.Add(ballDiagramPg);

            UIElement[] parentReferences3 = new UIElement[PowerPanel.Children.Count];
            PowerPanel.Children.CopyTo(parentReferences3, 0);

            DockPanel voltageSettingsPanel = new DockPanel();

            foreach (UIElement element in parentReferences3)
            {
                voltageSettingsPanel.Children.Add((UIElement)CloneXaml(element));
            }

            // The second child of the copied power panel is expected to be a ListBox, and its item
            // template is set from the live voltage list.
            ListBox listBox = (voltageSettingsPanel.Children[1] as ListBox);
            listBox.ItemTemplate = VoltageSettingsList.ItemTemplate;

            BlockUIContainer voltageSettingsParagraph = new BlockUIContainer(voltageSettingsPanel);
            voltageSettingsParagraph.BreakPageBefore = true;
            doc.Blocks.InsertAfter(doc.Blocks.FirstBlock, voltageSettingsParagraph);

            PrintDocumentImageableArea imageArea = null;
            // This overload shows the print dialog and returns null when the user cancels it, in
            // which case nothing is printed. On success it also reports the printable area of the
            // chosen printer.
            XpsDocumentWriter xpsdw = PrintQueue.CreateXpsDocumentWriter(
                                    ref imageArea);

            if (xpsdw != null && imageArea != null)
            {
                DocumentPaginator paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;

                // Change the PageSize and PagePadding for the document to match the CanvasSize for printing
                paginator.PageSize = new Size(imageArea.MediaSizeWidth,
                                                              imageArea.MediaSizeHeight);
                // 72 device-independent units, at 96 per inch, is three quarters of an inch. Each
                // side uses the larger of this margin and the printer's unprintable border; for
                // example, an OriginWidth of 12 still gives a left padding of 72. The right border
                // is the media width minus the sum of origin and extent.
                Thickness margin = new Thickness(72, 72, 72, 72);
                doc.PagePadding = new Thickness(
                                 Math.Max(imageArea.OriginWidth, margin.Left),
                                 Math.Max(imageArea.OriginHeight, margin.Top),
                                 Math.Max(imageArea.MediaSizeWidth -
                                          (imageArea.OriginWidth + imageArea.ExtentWidth), margin.Right),
                                 Math.Max(imageArea.MediaSizeHeight -
                                          (imageArea.OriginHeight + imageArea.ExtentHeight), margin.Bottom));

                doc.ColumnWidth = double.PositiveInfinity;
                //Changing the column width to infinity avoids a blank page due to the under-the-hood column splitting
                xpsdw.Write(paginator);

            }
        }

        #endregion // OPEN/SAVE

        #region View Menu Events

        /// <summary>
        /// The clicked item's tag becomes the new view mode, and when it equals the old one nothing
        /// else happens. Otherwise the check marks are reset so that only the matching item is
        /// checked, skipping items with no tag. The view model then gets the mode, and the document
        /// is rebuilt only when automatic updates are on.
        /// </summary>
        private void MenuItem_View_Click(object sender, RoutedEventArgs e)
        {
            DataViewMode oldMode = ViewMode;
            ViewMode = (DataViewMode)((System.Windows.Controls.MenuItem)e.OriginalSource).Tag;

            // verify that the mode has changed, no other action needed if no change
            if (ViewMode != oldMode)
            {
                for (int menu = 0; menu < MenuItemView.Items.Count; menu++)
                {
                    System.Windows.Controls.MenuItem menuItem = MenuItemView.Items[menu] as System.Windows.Controls.MenuItem;

                    if (menuItem == null || menuItem.Tag == null)
                        continue;

                    if (ViewMode == (DataViewMode)menuItem.Tag)
                    {
                        menuItem.IsChecked = true;
                    }
                    else
                    {
                        menuItem.IsChecked = false;
                    }
                }

                if (ChipModel != null)
                {
                    ChipModel.ViewMode = ViewMode;

                    if (ChipModel.AutoUpdate)
                    {
                        ChipModel.UpdateDocument();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the auto-detect item's check state as the new setting and enables the manual
        /// update item only while it is off. Turning automatic detection on recomputes the
        /// conflicts and then the document at once; turning it off only stops further automatic
        /// updates. Marking the event handled keeps it from bubbling to handlers on enclosing menu
        /// items.
        /// </summary>
        private void MenuItem_View_DetectConflicts_Click(object sender, RoutedEventArgs e)
        {
            UpdateConflictsMenuItem.IsEnabled = !AutoDetectMenuItem.IsChecked;

            if (ChipModel != null)
            {
                ChipModel.AutoUpdate = AutoDetectMenuItem.IsChecked;

                if (ChipModel.AutoUpdate)
                {
                    ChipModel.UpdateConflicts();
                    ChipModel.UpdateDocument();
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Manual refresh for when automatic detection is off: conflicts are recomputed first, then
        /// the document that shows them.
        /// </summary>
        private void MenuItem_View_UpdateConflicts_Click(object sender, RoutedEventArgs e)
        {
            if (ChipModel != null)
            {
                ChipModel.UpdateConflicts();
                ChipModel.UpdateDocument();
            }

            e.Handled = true;
        }

        #endregion // VIEW MENU EVENTS

        #region Help and Edit menu

        private void MenuItem_About_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally, with this window as owner.
            WPFAboutBox about = new WPFAboutBox(this);
            about.ShowDialog();
        }

        private void SelectAll_Executed(object sender, RoutedEventArgs e)
        {
            DesignTextBox.SelectAll();
        }


        #endregion // HELP AND EDIT MENU

        #region Code Menu
        /// <summary>
        /// Mirrors MenuItem_View_Click for the Code menu. Only a real change updates the check
        /// marks and the view model, and the code is then recomposed at once, whatever the
        /// auto-update setting.
        /// </summary>
        private void MenuItem_Code_Click(object sender, RoutedEventArgs e)
        {
            CodeStyles oldStyle = CodeStyle;
            CodeStyle = (CodeStyles)((System.Windows.Controls.MenuItem)e.OriginalSource).Tag;

            if (CodeStyle != oldStyle)
            {
                for (int menu = 0; menu < MenuItemCode.Items.Count; menu++)
                {
                    System.Windows.Controls.MenuItem menuItem = MenuItemCode.Items[menu] as System.Windows.Controls.MenuItem;

                    if (menuItem == null || menuItem.Tag == null)
                        continue;

                    if (CodeStyle == (CodeStyles)menuItem.Tag)
                    {
                        menuItem.IsChecked = true;
                    }
                    else
                    {
                        menuItem.IsChecked = false;
                    }
                }

                if (ChipModel != null)
                {
                    ChipModel.CodeStyle = CodeStyle;
                    ChipModel.ComposeCode();
                }
            }
        }

        /// <summary>
        /// After the usual save prompt, derives a base name, asks the view model to generate code,
        /// then beeps. Answering No to the prompt still generates from the unsaved design. The menu
        /// item is enabled only after a device has been chosen, so ChipModel and CurrentChipData
        /// are set here.
        /// </summary>
        private void MenuItem_Code_GenerateCode_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveCommand_Executed(null, null);

                    // If save cancelled as-well then also cancel script generation.
                    if (IsDesignDirty)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            string fileName = string.Empty;

            if (string.IsNullOrEmpty(DesignFilename))
            {
                // An untitled design uses the chip description, board and revision, with spaces
                // removed and placeholders for empty fields. For example, description "A" with no
                // board gives "A_[board]_[boardRevision].IoMuxDesign_src", while a saved design
                // "board.xml" gives "board_src".
                fileName = string.Format("{0}_{1}_{2}.IoMuxDesign_src",
                    CurrentChipData.Description,
                    string.IsNullOrEmpty(ChipModel.PinMuxDesign.Board) ? "[board]" : ChipModel.PinMuxDesign.Board.Replace(" ", ""),
                    string.IsNullOrEmpty(ChipModel.PinMuxDesign.BoardRevision) ? "[boardRevision]" : ChipModel.PinMuxDesign.BoardRevision.Replace(" ", ""));
            }
            else
            {
                fileName = System.IO.Path.GetFileNameWithoutExtension(DesignFilename) + "_src";
            }

            ChipModel.GenerateCode(fileName);

            SystemSounds.Beep.Play();
        }

        #endregion // CODE MENU

        #region CombiBox Events

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        #endregion // COMBOBOX EVENTS

        #region Signal Tree Context Menu Events

        /// <summary>
        /// ContainerFromElement finds the innermost TreeViewItem around the clicked element, and
        /// only that item's handler acts. It selects itself and marks the event handled, so
        /// enclosing items do not select themselves as the event bubbles on. The selection makes
        /// the context menu apply to the clicked node.
        /// </summary>
        private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // See the explanation below about the mapping of the events and the tag-level 4 control...
            TreeViewItem treeViewItem = ItemsControl.ContainerFromElement(null, e.OriginalSource as DependencyObject) as TreeViewItem;

            if (sender == treeViewItem)
            {
                (sender as TreeViewItem).IsSelected = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same innermost-item test as the right-button handler. Alt-mode nodes have no context
        /// menu, so the event is marked handled there and the menu does not open.
        /// </summary>
        private void TreeViewItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // See the explanation below about the mapping of the events and the tag-level 4 control...
            TreeViewItem treeViewItem = ItemsControl.ContainerFromElement(null, e.OriginalSource as DependencyObject) as TreeViewItem;

            if (sender == treeViewItem)
            {
                AltModeViewModel avm = treeViewItem.Header as AltModeViewModel;
                if (avm != null)
                {
                    // if alt mode is selected just mark as handled as we do not have context
                    // menu for this tag level...
                    e.Handled = true;
                }
            }
        }

        // This function is used to track the tag level 4 control that was firing the event.
        // We need this logic for the following reason...
        // 1. User right clicks on the 'Header' object, level 3.
        // 2. Because of the 'Header' object(Tag Level 3) the event is routed to the tag level 3 i.e., 'TreeViewItem_MouseRightButtonDown()'
        //    event handler will get called...(even though the event is originating from a child control of TreeViewItem(level 3)
        // 3. When the event gets handled at Tag Level 3 the containing logical tree also gets activated at Tag Level 1
        // 
        // To stop this ordering we subscribe to 'MouseRightButtonDown', 'ContextMenuOpening' events for tag level 4 templates too...
        // Because of this the events are routed first to tag level 4 control and then depending on the value of e.Handled.  The retouing
        // to lower level tag controls is skipped.
        //
        // To find the Tag Level of the control we use the 'TreeViewItem' object as this control always tags the'TreeViewItem.Header'.
        // 
        // So..
        // '(sender as TreeViewItem)' gives the TreeViewItem
        // '(e.OriginalSource as DependencyObject)' gives the control where the event originated.
        //
        // '(sender as TreeViewItem) != (e.OriginalSource as DependencyObject)' means this this handling is not originating
        // in its own 'Header', level 3 template so do not handle the event and let it propagate to other tag levels...
        //
        #region TreeView Drag and Drop Functions

        private bool _IsDragging;
        /// <summary>
        /// Window-relative pointer position at the left-button press, used as the origin for the
        /// drag threshold.
        /// </summary>
        private Point _StartPoint;
        /// <summary>
        /// Signal under the left-button press, or null when the press landed on another kind of
        /// node; no drag starts while it is null.
        /// </summary>
        private SignalViewModel _StartPortModel;
        /// <summary>
        /// Visual copy of the dragged header that follows the pointer; it is set only while
        /// StartDrag runs.
        /// </summary>
        private DragAdorner _Adorner;
        private AdornerLayer _AdornerLayer;

        /// <summary>
        /// A tunnelling event, so it reaches outer tree items before inner ones; the container test
        /// lets only the innermost item record the press.
        /// </summary>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // See the explanation above about the mapping of the events and the tag-level 4 control...
            TreeViewItem treeViewItem = ItemsControl.ContainerFromElement(null, e.OriginalSource as DependencyObject) as TreeViewItem;

            if (sender == treeViewItem)
            {
                if (treeViewItem.DataContext is SignalViewModel)
                {
                    _StartPoint = e.GetPosition(null);
                    _StartPortModel = treeViewItem.DataContext as SignalViewModel;
                }
                else
                {
                    _StartPortModel = null;
                }
            }
        }

        /// <summary>
        /// Starts a drag once the pointer, with the left button still down, has moved farther than
        /// the system drag distance on either axis from the press point. No drag starts while the
        /// signal's name is being edited or while a drag is already running. The dragged signal is
        /// the one under the pointer when the threshold is crossed.
        /// </summary>
        private void TreeViewItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // See the explanation above about the mapping of the events and the tag-level 4 control...
            TreeViewItem treeViewItem = ItemsControl.ContainerFromElement(null, e.OriginalSource as DependencyObject) as TreeViewItem;

            if (sender == treeViewItem)
            {
                if (_StartPortModel != null)
                {
                    SignalViewModel vmData = treeViewItem.DataContext as SignalViewModel;
                    if (vmData != null)
                    {
                        if (e.LeftButton == MouseButtonState.Pressed && !_IsDragging
                            && !vmData.IsEditing)
                        {
                            Point position = e.GetPosition(null);
                            if (Math.Abs(position.X - _StartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                                Math.Abs(position.Y - _StartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                            {
                                StartDrag(sender, e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns on drop for the tree, shows the adorner, then runs DoDragDrop, which returns only
        /// after a drop or cancellation. Everything after that call restores the previous state.
        /// The data format name must match the one read back in InstanceViewModel_Drop.
        /// </summary>
        private void StartDrag(object sender, MouseEventArgs e)
        {
            bool previousDrop = this.PeripheralTreeViewCtrl.AllowDrop;
            this.PeripheralTreeViewCtrl.AllowDrop = true;
            // DragOver is attached for this drag only and detached once DoDragDrop returns, so one
            // handler moves the adorner and may scroll.
            this.PeripheralTreeViewCtrl.DragOver += TreeView_DragOver;
            // The first ContentPresenter inside the item, found depth first, gives the visual that
            // the adorner displays.
            ContentPresenter element = EnumVisual(sender as Visual, typeof(ContentPresenter)) as ContentPresenter;
            _Adorner = new DragAdorner(this.PeripheralTreeViewCtrl, element, true, 0.75);
            _AdornerLayer = AdornerLayer.GetAdornerLayer(this.PeripheralTreeViewCtrl);
            _AdornerLayer.Add(_Adorner);
            _IsDragging = true;
            DataObject data = new DataObject("IOMux.SignalViewModel", (sender as TreeViewItem).DataContext as SignalViewModel);
            DragDrop.DoDragDrop(this.PeripheralTreeViewCtrl, data, DragDropEffects.Move | DragDropEffects.Scroll);
            this.PeripheralTreeViewCtrl.DragOver -= TreeView_DragOver;

            this.PeripheralTreeViewCtrl.AllowDrop = previousDrop;
            AdornerLayer.GetAdornerLayer(this.PeripheralTreeViewCtrl).Remove(_Adorner);
            _Adorner = null;
            _IsDragging = false;
        }

        /// <summary>
        /// Depth-first, pre-order search for the first descendant whose runtime type is exactly the
        /// given type; subclasses do not match. It returns null when the visual has no children or
        /// nothing matches, because the last recursive result is then null.
        /// </summary>
        public Visual EnumVisual(Visual myVisual, Type type)
        {
            Visual ncvisual = null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
            {
                ncvisual = System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i) as Visual;
                if (ncvisual.GetType() == type)
                    break;
                ncvisual = EnumVisual(ncvisual, type);
                if (ncvisual != null)
                    break;
            }
            return ncvisual;
        }

        /// <summary>
        /// During a drag, scrolls the tree 3 units toward an edge when the pointer is within 20
        /// units of the top or bottom, clamped to the scrollable range. For example, with a
        /// viewport height of 400, a pointer at 390 and an offset of 100, the new offset is 103;
        /// near the top at offset 1 it becomes 0.
        /// </summary>
        internal void ScrollIfNeeded(Point mouseLocation)
        {
            if (TreeViewScrollViewer != null)
            {
                double verticalChange = 0;

                if (TreeViewScrollViewer.ViewportHeight - mouseLocation.Y < 20)
                    verticalChange = 3;
                else if (mouseLocation.Y < 20)
                    verticalChange = -3;

                if (verticalChange != 0)
                {
                    verticalChange = verticalChange + TreeViewScrollViewer.VerticalOffset;
                    if (verticalChange < 0)
                    {
                        verticalChange = 0;
                    }
                    else if (verticalChange > TreeViewScrollViewer.ScrollableHeight)
                    {
                        verticalChange = TreeViewScrollViewer.ScrollableHeight;
                    }
                    this.TreeViewScrollViewer.ScrollToVerticalOffset(verticalChange);
                }
            }
        }
        /// <summary>
        /// Runs on every drag movement over the tree while StartDrag has it attached. It moves the
        /// adorner to the pointer and then scrolls if the pointer is near an edge.
        /// </summary>
        private void TreeView_DragOver(object sender, DragEventArgs args)
        {
            Point currentPosition = args.GetPosition(PeripheralTreeViewCtrl);

            if (_Adorner != null)
            {
                _Adorner.LeftOffset = currentPosition.X;
                _Adorner.TopOffset = currentPosition.Y;
            }

            ScrollIfNeeded(currentPosition);
        }

        /// <summary>
        /// Drop target on an instance node. The dragged signal is re-parented by pointing it at the
        /// new instance, adding it there, removing it from the old instance and refreshing both
        /// instances' check states. Its comment is updated after the new instance is set, and the
        /// document is rebuilt whether or not automatic updates are on. Drops on anything that is
        /// not an instance are ignored but still marked handled.
        /// </summary>
        private void InstanceViewModel_Drop(object sender, DragEventArgs e)
        {
            InstanceViewModel instance = (sender as FrameworkElement).DataContext as InstanceViewModel;
            if (instance != null)
            {
                SignalViewModel signal = e.Data.GetData("IOMux.SignalViewModel") as SignalViewModel;
                InstanceViewModel parent = signal.Instance;
                signal.Instance = instance;
                instance.Signals.Add(signal);
                instance.VerifyCheckState();
                instance.IsExpanded = true;

                signal.UpdateComment();

                parent.Signals.Remove(signal);
                parent.VerifyCheckState();

                ChipModel.UpdateDocument();
            }

            e.Handled = true;
        }
        #endregion // TREEVIEW DRAG AND DROP FUNCTIONS

        /// <summary>
        /// A double-click puts an instance into edit mode unless its IsChecked value is false.
        /// </summary>
        private void InstanceViewModel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            InstanceViewModel instance = (sender as ContentControl).DataContext as InstanceViewModel;

            // instance editing is not allowed when no signal is selected...

            if (instance.IsChecked == false)
            {
                return;
            }

            instance.IsEditing = true;
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the editor ends editing, then refreshes each signal's comment, the tree
        /// containers and the document, in that order.
        /// </summary>
        private void InstanceViewModel_LostFocus(object sender, RoutedEventArgs e)
        {
            InstanceViewModel instance = (sender as ContentControl).DataContext as InstanceViewModel;

            instance.IsEditing = false;

            foreach (SignalViewModel signal in instance.Signals)
            {
                signal.UpdateComment();
            }

            PeripheralTreeViewCtrl.Items.Refresh();

            ChipModel.UpdateDocument();
        }

        /// <summary>
        /// Same rule as for instances: a signal whose IsChecked is false cannot be renamed.
        /// </summary>
        private void SignalViewModel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SignalViewModel signal = (sender as ContentControl).DataContext as SignalViewModel;

            // signal name editing is not allowed when signal CheckBox is unchecked...
            if (signal.IsChecked == false)
            {
                return;
            }

            signal.IsEditing = true;
            e.Handled = true;
        }

        /// <summary>
        /// Ends the signal edit, then refreshes its comment, the tree and the document.
        /// </summary>
        private void SignalViewModel_LostFocus(object sender, RoutedEventArgs e)
        {
            SignalViewModel signal = (sender as ContentControl).DataContext as SignalViewModel;

            signal.IsEditing = false;

            signal.UpdateComment();

            PeripheralTreeViewCtrl.Items.Refresh();

            ChipModel.UpdateDocument();
        }

        /// <summary>
        /// Return and Escape both move focus out of the editor, so both end editing the same way,
        /// through the LostFocus handlers above.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Escape)
            {
                if (sender is ContentControl)
                {
                    ((ContentControl)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
                }
            }
        }


        #endregion // SIGNAL TREE CONTEXT MENU EVENTS

        #region Import IOMux Files Version 3.3 and 3.0
        /// <summary>
        /// Imports a design in the older file format. After the save prompt, the file is read as an
        /// OldPinMuxDesign with no version check, the matching device is selected, and
        /// Load_V33_Design converts it. The design stays marked dirty and keeps the imported path
        /// as its file name, so a later Save writes the current format over that file.
        /// </summary>
        private void MenuItem_File_Import_ImportV33_Click(object sender, RoutedEventArgs e)
        {
            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveCommand_Executed(null, null);

                    // If save cancelled as-well then also cancel open.
                    if (IsDesignDirty)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "IO Mux Design files(*.xml)|*.xml|All files(*.*)|*.*";
            dlg.CheckFileExists = true;

            if (dlg.ShowDialog() == true)
            {
                OldPinMuxDesign old_design = null;
                // deserialize
                try
                {
                    XmlSerializer ser = new XmlSerializer(typeof(OldPinMuxDesign));
                    using (FileStream stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read))
                    {
                        old_design = ser.Deserialize(stream) as OldPinMuxDesign;
                    }
                }
                catch (Exception ce)
                {
                    MessageBox.Show(ce.Message);
                }
                if (old_design == null)
                {
                    MessageBox.Show("Failed to open file " + dlg.FileName + ".");
                    return;
                }
                foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemDevice.Items)
                {
                    ChipModel chip = menuItem.Tag as ChipModel;
                    if (chip.Description == old_design.Chip)
                    {
                        // As with Open, the dirty flag is cleared only once a device is chosen.
                        IsDesignDirty = false;
                        MenuItem_Device_Click(null, new RoutedEventArgs(null, menuItem));
                        break;
                    }
                }
                if (this.ChipModel == null || this.ChipModel.Chip != old_design.Chip)
                {
                    MessageBox.Show(string.Format("The {0} device is not supported in this version of the IOMux Tool.", old_design.Chip),
                                      "IO Mux",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Exclamation);
                    return;
                }

                this.ChipModel.Load_V33_Design(old_design);
                this.PeripheralTreeViewCtrl.Items.Refresh();
                DesignFilename = dlg.FileName;

                IsDesignDirty = true;
            }
        }

        /// <summary>
        /// Same path as the 3.3 import, except that Load_V30_Design converts the file.
        /// </summary>
        private void MenuItem_File_Import_ImportV30_Click(object sender, RoutedEventArgs e)
        {
            if (IsDesignDirty)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Design {0} has been modified. Save changes?", DesignFilename), "IO Mux", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    SaveCommand_Executed(null, null);

                    // If save cancelled as-well then also cancel open.
                    if (IsDesignDirty)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "IO Mux Design files(*.xml)|*.xml|All files(*.*)|*.*";
            dlg.CheckFileExists = true;

            if (dlg.ShowDialog() == true)
            {
                OldPinMuxDesign old_design = null;
                // deserialize
                try
                {
                    XmlSerializer ser = new XmlSerializer(typeof(OldPinMuxDesign));
                    using (FileStream stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read))
                    {
                        old_design = ser.Deserialize(stream) as OldPinMuxDesign;
                    }
                }
                catch (Exception ce)
                {
                    MessageBox.Show(ce.Message);
                }
                if (old_design == null)
                {
                    MessageBox.Show("Failed to open file " + dlg.FileName + ".");
                    return;
                }
                foreach (System.Windows.Controls.MenuItem menuItem in this.MenuItemDevice.Items)
                {
                    ChipModel chip = menuItem.Tag as ChipModel;
                    if (chip.Description == old_design.Chip)
                    {
                        // As with Open, the dirty flag is cleared only once a device is chosen.
                        IsDesignDirty = false;
                        MenuItem_Device_Click(null, new RoutedEventArgs(null, menuItem));
                        break;
                    }
                }
                if (this.ChipModel == null || this.ChipModel.Chip != old_design.Chip)
                {
                    MessageBox.Show(string.Format("The {0} device is not supported in this version of the IOMux Tool.", old_design.Chip),
                                      "IO Mux",
                                      MessageBoxButton.OK,
                                      MessageBoxImage.Exclamation);
                    return;
                }

                this.ChipModel.Load_V30_Design(old_design);
                this.PeripheralTreeViewCtrl.Items.Refresh();
                DesignFilename = dlg.FileName;

                IsDesignDirty = true;
            }
        }

        /// <summary>
        /// Applies the column binding's StringFormat to copied cells so the clipboard text matches
        /// the display; for example, a format "{0} V" with content 3.3 copies "3.3 V". The format
        /// is used as a composite string, so one without a {0} placeholder copies as fixed text.
        /// </summary>
        private void DataGridTextColumn_CopyingCellClipboardContent(object sender, DataGridCellClipboardEventArgs e)
        {

            if (e.Column.ClipboardContentBinding != null)
            {
                if (!string.IsNullOrEmpty(e.Column.ClipboardContentBinding.StringFormat))
                {
                    e.Content = string.Format(e.Column.ClipboardContentBinding.StringFormat, e.Content);
                }
            }

        }

        #endregion // Import IOMux Files Version 3.3 and 3.0

        #region Signal Tree Overview Ruler

        /// <summary>
        /// Maps the pointer height to a row of the flattened tree as (Y / ActualHeight) * (TreeSize
        /// - 1), truncated: with a height of 200, Y of 50 and TreeSize 81 this is 0.25 * 80, row
        /// 20. The tooltip shows the instance for that row, or the owning instance of a signal or
        /// alt-mode row. Events not raised by the canvas itself close the tooltip.
        /// </summary>
        private void SignalTreeOverviewRuler_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            Canvas ruler = e.OriginalSource as Canvas;

            if (ruler == null)
            {
                ((ToolTip)(sender as Canvas).ToolTip).IsOpen = false;
                return;
            }

            if (ChipModel == null)
            {
                e.Handled = true;
                return;
            }

            int index = (int)((Mouse.GetPosition(ruler).Y / ruler.ActualHeight) * (ChipModel.TreeSize - 1));

            // The index stays within 0 to TreeSize - 1 only while the pointer lies within the
            // canvas height.
            object item = ChipModel.FlatTree[index];

            if (item is InstanceViewModel)
            {
                ((ToolTip)ruler.ToolTip).Content = ((InstanceViewModel)item).ToString();
            }
            else if (item is SignalViewModel)
            {
                ((ToolTip)ruler.ToolTip).Content = ((SignalViewModel)item).Instance.ToString();
            }
            else if (item is AltModeViewModel)
            {
                ((ToolTip)ruler.ToolTip).Content = ((AltModeViewModel)item).Signal.Instance.ToString();
            }
        }

        /// <summary>
        /// Same mapping as the tooltip-opening handler. It places the tooltip to the left of the
        /// ruler at the pointer height and opens it directly on every move, so its text follows the
        /// pointer.
        /// </summary>
        private void SignalTreeOverviewRuler_MouseMove(object sender, MouseEventArgs e)
        {
            Canvas ruler = e.OriginalSource as Canvas;

            ToolTip toolTip = ToolTipService.GetToolTip(sender as DependencyObject) as ToolTip;

            if (ruler == null)
            {
                toolTip.IsOpen = false;
                return;
            }

            if (ChipModel == null)
            {
                e.Handled = true;
                return;
            }

            Point mousePos = e.GetPosition(ruler);
            int index = (int)((mousePos.Y / ruler.ActualHeight) * (ChipModel.TreeSize - 1));

            object item = ChipModel.FlatTree[index];

            // Update the content of the ToolTip.
            if (item is InstanceViewModel)
            {
                toolTip.Content = ((InstanceViewModel)item).ToString();
            }
            else if (item is SignalViewModel)
            {
                toolTip.Content = ((SignalViewModel)item).Instance.ToString();
            }
            else if (item is AltModeViewModel)
            {
                toolTip.Content = ((AltModeViewModel)item).Signal.Instance.ToString();
            }

            // Place the ToolTip via code.
            toolTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
            toolTip.PlacementTarget = ruler;
            toolTip.VerticalOffset = e.GetPosition(ruler).Y;
            toolTip.HorizontalOffset = 0;

            // Open the ToolTip.
            toolTip.IsOpen = true;
        }
        /// <summary>
        /// Markers drawn as Borders carry their tree item in Tag and select that exact item. Clicks
        /// on the bare canvas use the mapped row and select its instance. Rows of any other type
        /// leave the selection and focus alone; otherwise keyboard focus then moves to the tree.
        /// </summary>
        private void SignalTreeOverviewRuler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas ruler = sender as Canvas;

            if (ChipModel == null)
            {
                e.Handled = true;
                return;
            }

            Point mousePos = e.GetPosition(ruler);

            int index = (int)((mousePos.Y / ruler.ActualHeight) * (ChipModel.TreeSize - 1));

            object item = null;
            if (e.OriginalSource is Border)
            {
                item = (e.OriginalSource as Border).Tag;
            }
            else
            {
                item = ChipModel.FlatTree[index];
            }

            if (item is InstanceViewModel)
            {
                ((InstanceViewModel)item).IsSelected = true;
            }
            else if (item is SignalViewModel)
            {
                if (e.OriginalSource is Border)
                {
                    ((SignalViewModel)item).IsSelected = true;
                }
                else
                {
                    ((SignalViewModel)item).Instance.IsSelected = true;
                }
            }
            else if (item is AltModeViewModel)
            {
                if (e.OriginalSource is Border)
                {
                    ((AltModeViewModel)item).IsSelected = true;
                }
                else
                {
                    ((AltModeViewModel)item).Signal.Instance.IsSelected = true;
                }
            }
            else
            {
                return;
            }

            this.PeripheralTreeViewCtrl.Focus();
        }

        #endregion // SIGNAL TREE OVERVIEW RULER
    }
}
