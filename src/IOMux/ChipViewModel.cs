/*
 * Presents one chip's pin-mux model in a WPF window and keeps the design being edited against it.
 * The constructor builds view models for the customer-audience instances, draws the package's ball
 * grid in the main window, and starts a PinMuxDesign record with one power setting per group.
 * Edits reach the rest of the class through DesignedInBalls and the signal and alt-mode view
 * models. UpdateConflicts sets conflict flags, redraws the overview ruler and updates the conflict
 * count. UpdateDocument then rebuilds the design table and the grid labels from those flags. The
 * three load methods apply a saved design while IsLoaded is false, then run both updates once when
 * AutoUpdate is on. SaveDesign writes XML, RTF, text or CSV, and most members reach the grid,
 * ruler, text box and dirty flag by casting Application.Current.MainWindow to MainWindow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using EVDERIA;


namespace IOMux
{
    /// <summary>
    /// Instances, DesignedInBalls and PinMuxDesign are the state shared by the view, load, save and
    /// update members below; the flags IsInitialized, IsLoaded and AutoUpdate decide when those
    /// members act on their own.
    /// </summary>
    public class ChipViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the constructor writes this flag.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// The three load methods clear this while they apply a design and set it again afterward.
        /// DesignSetting_PropertyChanged and MenuItem_AddComment_Click rebuild the document only
        /// while it is true, so a load does not trigger one rebuild per value it applies.
        /// </summary>
        public bool IsLoaded { get; set; }
        bool _IsWorking;
        /// <summary>
        /// Set true at the start and false at the end of SaveDesign and of each load. The setter
        /// notifies through OnPropertyChanged, so while a handler is attached each change also
        /// marks the design dirty.
        /// </summary>
        public bool IsWorking
        {
            get
            {
                return _IsWorking;
            }
            set
            {
                _IsWorking = value;
                OnPropertyChanged("IsWorking");
            }
        }

        /// <summary>
        /// When false, nothing here rebuilds the document by itself: loads, comment edits and
        /// design setting changes then leave UpdateConflicts and UpdateDocument to the caller.
        /// </summary>
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Returns the chip model's description, which the document title line and the chooser
        /// dialogs show.
        /// </summary>
        public string Chip 
        { 
            get 
            {
                return this.ChipModel.Description;
            } 
            set 
            {
            } 
        }

        /// <summary>
        /// Holds only customer-audience instances after construction. The New item of the chip
        /// menu, and loads that move a signal to an external instance, append NewModule instances
        /// later.
        /// </summary>
        public ObservableCollection<InstanceViewModel> Instances { get; private set; }
        public ObservableCollection<RegisterViewModel> Registers { get; private set; }
        public ChipModel ChipModel { get; private set; }

        /// <summary>
        /// The record that SaveDesign serializes to XML. The constructor seeds its chip, package
        /// and tool version, and the loads overwrite its header fields. Its own PropertyChanged and
        /// that of each power setting are routed to DesignSetting_PropertyChanged.
        /// </summary>
        public PinMuxDesign PinMuxDesign { get; private set; }

        /// <summary>
        /// Built once over ChipModel. ComposeCode uses it for the instance-row tooltips, and
        /// GenerateCode passes it a root path along with the design.
        /// </summary>
        public CodeGenerator CodeGenerator { get; private set; }

        /// <summary>
        /// Maps a ball name to the modes designed in on that ball, kept in key order.
        /// UpdateConflicts treats a list longer than one as a conflict on that ball, BallUse counts
        /// its keys, and UpdateDocument bolds shared signals whose mode is listed for their ball.
        /// </summary>
        public SortedDictionary<string, List<ChipModel.PadNet.Mode>> DesignedInBalls { get; private set; }

        /// <summary>
        /// Must be assigned, with at least one row group, before UpdateDocument or ComposeCode
        /// runs; both work only on RowGroups[0].
        /// </summary>
        public Table DesignTable { get; set; }

        /// <summary>
        /// Counts distinct designed-in balls, not modes: with 12 keys and a muxable pad count of
        /// 100 it reads "[12 of 100 muxed pins in use]". The setter stores nothing, so assigning
        /// any value only raises the notification that makes bindings read the getter again.
        /// </summary>
        public string BallUse
        {
            get
            {
                return String.Format("[{0} of {1} muxed pins in use]", 
                    this.DesignedInBalls.Count, 
                    this.ChipModel.MuxablePadCount);
            }
            set
            {
                OnPropertyChanged("BallUse");
            }
        }

        /// <summary>
        /// Number of signals, not alt modes, that the last UpdateConflicts found conflicted.
        /// ConflictedDesc, ConflictedBrush and the document's summary line all read it.
        /// </summary>
        int ConflictedCount = 0;
        /// <summary>
        /// Text such as "2 conflicts!"; UpdateConflicts raises its notification after recounting.
        /// </summary>
        public string ConflictedDesc
        {
            get
            {
                return String.Format("{0} conflicts!", ConflictedCount);
            }
            set
            {

            }
        }

        /// <summary>
        /// Orange-red while any signal is conflicted, black otherwise.
        /// </summary>
        public Brush ConflictedBrush
        {
            get
            {
                return ConflictedCount > 0 ? Brushes.OrangeRed : Brushes.Black;
            }
            set
            {

            }
        }

        /// <summary>
        /// Style handed to CodeGenerator by ComposeCode and GenerateCode. A change takes effect
        /// only the next time one of them runs.
        /// </summary>
        public CodeStyles CodeStyle 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Table cached behind RegisterTable; an empty column set marks it as not yet built.
        /// </summary>
        DataTable _RegisterTable = new DataTable();
        /// <summary>
        /// XmlSerializer skips this property.
        /// </summary>
        [XmlIgnore]
        public DataTable RegisterTable
        {
            get
            {
                // The table is filled only on the first read. Later reads return the rows built
                // then, holding the register values of that moment.
                if (_RegisterTable.Columns.Count == 0)
                {
                    _RegisterTable.Columns.Add("Register");
                    _RegisterTable.Columns.Add("Address");
                    _RegisterTable.Columns.Add("Fields");
                    _RegisterTable.Columns.Add("Default");
                    _RegisterTable.Columns.Add("Value");

                    // One buffer is reused for every row and cleared after each Rows.Add. Its
                    // order matches the five columns, and Fields stays empty.
                    var regRow = new List<string>();
                    foreach (var instance in this.Instances)
                    {
                        foreach (var signal in instance.Signals)
                        {
                            foreach (var register in signal.Registers)
                            {
                                regRow.Add(register.Name);
                                // Addresses and values print as eight upper-case hex digits after
                                // 0x, so 4096 becomes 0x00001000.
                                regRow.Add(string.Format("0x{0:X8}", register.Address));
                                regRow.Add(string.Empty);
                                regRow.Add(string.Format("0x{0:X8}", register.ResetValue));
                                regRow.Add(string.Format("0x{0:X8}", register.Value));
                                _RegisterTable.Rows.Add(regRow.ToArray());
                                regRow.Clear();
                            }
                        }
                    }
                }

                return _RegisterTable;
            }
        }

        /// <summary>
        /// Pre-order walk of the tree: each instance, then each of its signals, each followed by
        /// that signal's alt modes. Signals whose AltModes is null contribute only themselves. The
        /// list is built anew on every read, so its positions follow the current order of Instances
        /// and Signals.
        /// </summary>
        public List<object> FlatTree
        {
            get
            {
                var tree = new List<object>();
                foreach (var instance in this.Instances)
                {
                    tree.Add(instance);
                    foreach (var signal in instance.Signals)
                    {
                        tree.Add(signal);
                        if (signal.AltModes != null)
                        {
                            foreach (var altMode in signal.AltModes)
                            {
                                tree.Add(altMode);
                            }
                        }
                    }
                }

                return tree;
            }
        }

        /// <summary>
        /// Builds FlatTree afresh just to count it.
        /// </summary>
        public int TreeSize
        {
            get
            {
                return this.FlatTree.Count;
            }
        }

        /// <summary>
        /// One menu reused for the life of this object. The ContextMenu getter refills it, and the
        /// constructor attaches the click handler to it.
        /// </summary>
        ContextMenu _ContextMenu = new ContextMenu();
        public bool? IsChecked { get; set; }
        public bool IsExpanded { get; set; }
        bool _IsSelected = false;
        /// <summary>
        /// Setting this either way resets the main window's register panel: the label shows the
        /// selection prompt and the register list loses its items source. No change notification is
        /// raised.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                _IsSelected = value;

                ((MainWindow)Application.Current.MainWindow).RegisterPanelLabel.Content = "Select Signal/Signal in the tree view on the left to access relevant registers.";
                ((MainWindow)Application.Current.MainWindow).RegisterList.ItemsSource = null;
            }
        }

        /// <summary>
        /// Chooses the trailing columns UpdateDocument builds. Comments adds power group, GPIO and
        /// notes, and SharedPins adds one three-column shared-signals cell. Any other mode ends
        /// each row after the pad-net column.
        /// </summary>
        public DataViewMode ViewMode { get; set; }
        
        /// <summary>
        /// Each read clears the menu and re-adds the single New item, returning the same instance,
        /// so the item list never grows across reads.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                _ContextMenu.Items.Clear();

                _ContextMenu.Items.Add("New");

                return _ContextMenu;
            }
        }

        /// <summary>
        /// Handles clicks that bubble up to the chip menu. The sender is the menu and the clicked
        /// MenuItem is the original source. Its header is the string added by the ContextMenu
        /// getter, because WPF wraps a plain string item in a MenuItem container with that header.
        /// </summary>
        void MenuItem_ContextClick(object sender, RoutedEventArgs e)
        {
            var ctxMenu = sender as ContextMenu;
            // The new instance is added to the view model bound as the menu's DataContext, while
            // this object is passed to it as its owner.
            var chipModel = ctxMenu.DataContext as ChipViewModel;

            var option = ((MenuItem)e.OriginalSource).Header as string;

            switch (option)
            {
                case "New":
                    {
                        var newInstance = new InstanceViewModel(new ChipModel.Instance("NewModule"), this);
                        chipModel.Instances.Add(newInstance);
                        ((MainWindow)Application.Current.MainWindow).IsDesignDirty = true;
                        newInstance.IsSelected = true;
                        newInstance.IsEditing = true;
                        break;
                    }

                default:
                    {
                        // Any header other than New throws NotImplementedException, naming the
                        // header.
                        throw new NotImplementedException(string.Format("Menu option {0} has not been implemented.", option));
                    }
            }
        }

        public ChipViewModel(ChipViewModel chipModel)
        {
        }

        /// <summary>
        /// Builds the view models for customer-audience instances, rebuilds the ball grid in the
        /// main window, and creates one power setting per power group at 0.0 V. It reads
        /// Application.Current.MainWindow as a MainWindow, so it must run on the UI thread after
        /// that window exists. IsInitialized stays false until the end, so UpdateMatched,
        /// UpdateConflicts and UpdateDocument return early if they are reached during construction.
        /// </summary>
        public ChipViewModel(ChipModel chipModel, DataViewMode viewMode, bool autoUpdate, CodeStyles codeStyle)
        {
            this.IsInitialized = false;
            this.ChipModel = chipModel;
            this.IsChecked = false;
            this.IsExpanded = true;
            // No handler can be attached yet, so this notification neither reaches a listener nor
            // marks the design dirty.
            this.IsWorking = false;

            this.ViewMode = viewMode;
            this.AutoUpdate = autoUpdate;
            this.CodeStyle = codeStyle;
            this.DesignedInBalls = new SortedDictionary<string, List<ChipModel.PadNet.Mode>>();

            this.PinMuxDesign = new PinMuxDesign();
            this.PinMuxDesign.Chip = this.ChipModel.Description;
            this.PinMuxDesign.Package = this.ChipModel.Package.Name;
            this.PinMuxDesign.ToolVersion = ((MainWindow)Application.Current.MainWindow).Version;

            this.CodeGenerator = new CodeGenerator(this.ChipModel);

            // Reading ContextMenu here also fills it with its New item. The handler is registered
            // on the menu for the routed MenuItem.ClickEvent, so a click on any item bubbles to
            // MenuItem_ContextClick.
            ContextMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(MenuItem_ContextClick));

            // Instances.
            var instanceViewModels = new ObservableCollection<InstanceViewModel>();
            foreach(var instance in this.ChipModel.InstanceList.Instances)
            {
                // Instances of any other audience get no view model, so they never appear in the
                // tree, the document, the ruler or the saved design.
                if (instance.Audience == ChipModel.Audience.Customer)
                {
                    instanceViewModels.Add(new InstanceViewModel(instance, this));
                }
            }
            this.Instances = instanceViewModels;

            // Add labels to ball grid.
            var ballGrid = ((MainWindow)Application.Current.MainWindow).BallGrid;
            // The main window's grid may still hold the layout of an earlier chip, so its children
            // and definitions are cleared before this package is laid out.
            ballGrid.Children.Clear();
            ballGrid.ColumnDefinitions.Clear();

            // Two extra columns and rows hold the border labels on each side. A 10 x 10 package
            // gets a 12 x 12 grid, with balls at indices 1 to 10.
            for (int col = 0; col < this.ChipModel.Package.Columns + 2; col++)
                ballGrid.ColumnDefinitions.Add(new ColumnDefinition());

            ballGrid.RowDefinitions.Clear();
            for (int row = 0; row < this.ChipModel.Package.Rows + 2; row++)
                ballGrid.RowDefinitions.Add(new RowDefinition());

            // One background border covers the interior cells, columns 1 to Columns and rows 1 to
            // Rows. Muxed grid balls set no background of their own, so this colour shows behind
            // them.
            var gridBackground = new Border();
            gridBackground.Background = Brushes.BlanchedAlmond;
            Grid.SetColumn(gridBackground, 1);
            Grid.SetColumnSpan(gridBackground, this.ChipModel.Package.Columns);
            Grid.SetRow(gridBackground, 1);
            Grid.SetRowSpan(gridBackground, this.ChipModel.Package.Rows);
            ballGrid.Children.Add(gridBackground);

            // Row labels fill the leftmost and rightmost columns of each interior row. The corner
            // cells are covered by the column-label loop that follows.
            for (int row = 1; row < this.ChipModel.Package.Rows + 1; row++)
            {
                ballGrid.Children.Add(MakeRowLabel(row, 0));
                ballGrid.Children.Add(MakeRowLabel(row, this.ChipModel.Package.Columns + 1));
            }

            // Column labels fill the top and bottom rows across all Columns + 2 positions, corners
            // included; MakeColumnLabel gives the corner labels no text.
            for (int col = 0; col < this.ChipModel.Package.Columns + 2; col++)
            {
                ballGrid.Children.Add(MakeColumnLabel(0, col));
                ballGrid.Children.Add(MakeColumnLabel(this.ChipModel.Package.Rows + 1, col));
            }

            // Make buttons for ball focus change events.
            if (this.ChipModel.Package.PinType == ChipModel.PinTypes.Grid)
            {
                // Grid packages have a ball at every interior cell. Each ball is named by the
                // BallRows entry for its row followed by the column number, so an entry X at
                // column 7 gives X7.
                for (int row = 1; (row < this.ChipModel.Package.Rows + 1); row++)
                {
                    for (int col = 1; col < this.ChipModel.Package.Columns + 1; col++)
                    {
                        string ball = ChipModel.BallRows[row] + col.ToString();
                        var ballLabel = new Label();
                        // ShowDuration is in milliseconds, so each ball's tooltip stays up for 30
                        // seconds.
                        ToolTipService.SetShowDuration(ballLabel, 30000);
                        ballLabel.BorderBrush = Brushes.Black;
                        ballLabel.BorderThickness = new Thickness(1);
                        Grid.SetRow(ballLabel, row);
                        Grid.SetColumn(ballLabel, col);

                        // GetPadNetFromBall must return a pad net for every interior cell name,
                        // because its Name and IsMuxed are read without a null check.
                        var padNet = this.ChipModel.GetPadNetFromBall(ball);
                        ballLabel.ToolTip = MakeDefaultPinToolTip(padNet, ball);

                        // Non-muxed balls are coloured by name, and GND is tested first. A name
                        // holding both GND and VDD therefore comes out silver. Names with _VP, VDD
                        // or VCC come out rosy, and any other non-muxed ball keeps the burlywood
                        // colour.
                        if (!padNet.IsMuxed)
                        {
                            ballLabel.Background = Brushes.BurlyWood;
                            if (padNet.Name.Contains("GND")) ballLabel.Background = Brushes.Silver;
                            else if (padNet.Name.Contains("_VP") ||
                                padNet.Name.Contains("VDD") ||
                                padNet.Name.Contains("VCC")) ballLabel.Background = Brushes.RosyBrown;
                        }

                        ballGrid.Children.Add(ballLabel);
                    }
                }
            }
            else
            {
                // Perimeter packages number their balls from 1 to 2 x (Rows + Columns) around the
                // edge, so a 10 x 10 package has 40. Package.RowIndex and ColumnIndex map each
                // number to its border cell.
                for (int ball = 1; ball <= 2 * (this.ChipModel.Package.Rows + this.ChipModel.Package.Columns); ball++)
                {
                    var ballLabel = new Label();
                    ballLabel.Padding = new Thickness(0);
                    ballLabel.Content = ball.ToString();
                    ballLabel.VerticalContentAlignment = VerticalAlignment.Center;
                    ballLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
                    ToolTipService.SetShowDuration(ballLabel, 30000);
                    ballLabel.BorderBrush = Brushes.Black;
                    ballLabel.BorderThickness = new Thickness(1);
                    Grid.SetRow(ballLabel, ChipModel.Package.RowIndex(ball.ToString()));
                    Grid.SetColumn(ballLabel, ChipModel.Package.ColumnIndex(ball.ToString()));

                    var padNet = this.ChipModel.GetPadNetFromBall(ball.ToString());
                    ballLabel.ToolTip = MakeDefaultPinToolTip(padNet, ball.ToString());

                    // Here muxed balls get their background explicitly, and non-muxed balls get
                    // the same colour as on grid packages. No ground or power colouring is applied
                    // to perimeter packages.
                    if (padNet.IsMuxed) ballLabel.Background = Brushes.BlanchedAlmond;
                    else ballLabel.Background = Brushes.BurlyWood;

                    ballGrid.Children.Add(ballLabel);
                }
            }

            // Power Settings.
            List<PowerSetting> settings = new List<PowerSetting>();
            foreach (var powerGroup in this.ChipModel.PowerGroupList.PowerGroups)
            {
                settings.Add(new PowerSetting(powerGroup.Name, 0.0f));
            }
            this.PinMuxDesign.PowerSettings = settings.ToArray();
            // Each setting, and the design itself, report to DesignSetting_PropertyChanged, which
            // rebuilds the document on voltage or header edits. LoadDesign changes voltages on
            // these same objects, so the handlers keep working after a load.
            foreach (var setting in this.PinMuxDesign.PowerSettings)
            {
                setting.PropertyChanged += new PropertyChangedEventHandler(DesignSetting_PropertyChanged);
            }
            this.PinMuxDesign.PropertyChanged += new PropertyChangedEventHandler(DesignSetting_PropertyChanged);

            // IsLoaded is set as well, so change handlers may rebuild the document from the start.
            this.IsInitialized = true;
            this.IsLoaded = true;
        }

        /// <summary>
        /// Labels the left (column 0) or right border cell of an interior row. Grid packages show
        /// the BallRows entry for the row. Perimeter packages show the ball number on that edge,
        /// counting down the left side and up the right. For Rows = Columns = 10, row 1 shows 1 on
        /// the left and 1 + 20 + 10 - 1 = 30 on the right, and row 10 shows 10 and 21.
        /// </summary>
        Label MakeRowLabel(int row, int column)
        {
            var label = new Label();
            if (ChipModel.Package.PinType == ChipModel.PinTypes.Grid) label.Content = ChipModel.BallRows[row];
            else
            {
                if (column == 0)
                    label.Content = row.ToString();
                else
                    label.Content = (1 + 2 * ChipModel.Package.Rows + ChipModel.Package.Columns - row).ToString();
            }
            label.HorizontalContentAlignment = HorizontalAlignment.Center;
            label.VerticalContentAlignment = VerticalAlignment.Center;
            label.BorderBrush = Brushes.Black;
            label.BorderThickness = new Thickness(1);
            label.Padding = new Thickness(0);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            return label;
        }

        /// <summary>
        /// Labels a top (row 0) or bottom border cell, leaving corner columns 0 and Columns + 1
        /// without text. Grid packages show the column number. Perimeter packages continue the
        /// count along the bottom edge left to right, then along the top edge right to left. For
        /// Rows = Columns = 10, bottom column 1 shows 11 and column 10 shows 20; top column 10
        /// shows 31 and column 1 shows 40.
        /// </summary>
        Label MakeColumnLabel(int row, int column)
        {
            var label = new Label();
            if (column > 0 && column < ChipModel.Package.Columns + 1)
            {
                if (ChipModel.Package.PinType == ChipModel.PinTypes.Grid)
                    label.Content = column.ToString();
                else
                {
                    if (row == 0)
                        label.Content = (1 + 2 * ChipModel.Package.Rows + 2 * ChipModel.Package.Columns - column).ToString();
                    else
                        label.Content = (ChipModel.Package.Rows + column).ToString();
                }
            }
            label.HorizontalContentAlignment = HorizontalAlignment.Center;
            label.VerticalContentAlignment = VerticalAlignment.Center;
            label.BorderBrush = Brushes.Black;
            label.BorderThickness = new Thickness(1);
            label.Padding = new Thickness(0);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            return label;
        }

        /// <summary>
        /// Builds a ball's tooltip from a heading line "ball - pad net name". A muxed pad adds one
        /// line per mode whose signal is customer-audience, written as instance - signal (mode),
        /// with the pad's default alt mode in bold. A non-muxed pad adds only the name of its one
        /// signal.
        /// </summary>
        StackPanel MakeDefaultPinToolTip(ChipModel.PadNet padNet, string ball)
        {
            var stackPanel = new StackPanel();
            stackPanel.Background = Brushes.Honeydew;
            stackPanel.Orientation = Orientation.Vertical;

            var pinLabel = new TextBlock(new Run(String.Format("{0} - {1}", ball, padNet.Name)));
            stackPanel.Children.Add(pinLabel);
            if (padNet.IsMuxed)
            {
                foreach (var mode in padNet.Modes)
                {
                    // Every mode's signal reference must resolve here, since the signal is
                    // dereferenced before any check.
                    var sig = this.ChipModel.GetSignal(mode.SignalRef);
                    var inst = this.ChipModel.GetInstanceFromSignal(mode.SignalRef);
                    if (sig.Audience == ChipModel.Audience.Customer)
                    {
                        var modeLabel = String.Format("{0} - {1} ({2})", inst.Name, sig.Name, mode.Name);
                        if (mode.Name == padNet.DefaultAltMode)
                            stackPanel.Children.Add(new TextBlock(new Bold(new Run(modeLabel))));
                        else
                            stackPanel.Children.Add(new TextBlock(new Run(modeLabel)));
                    }
                }
            }
            else
            {
                var signal = this.ChipModel.GetSignal(padNet.SignalRef);
                var modeLabel = signal.Name;
                stackPanel.Children.Add(new TextBlock(new Run(modeLabel)));
            }

            return stackPanel;
        }

        /// <summary>
        /// Returns the description, so a tree node or list showing this object as text reads the
        /// chip name.
        /// </summary>
        public override string ToString()
        {
            return this.ChipModel.Description;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event and then sets the main window's IsDesignDirty, but only when at least
        /// one handler is attached. Every notification sent through here counts as a design change,
        /// including IsWorking and the conflict summary.
        /// </summary>
        void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));

                // Force document update since any property change affects document content.
                ((MainWindow)Application.Current.MainWindow).IsDesignDirty = true;
            }
        }
        #endregion

        #region Model Methods
        
        /// <summary>
        /// Marks instances, signals and alt modes whose text contains the search string, ignoring
        /// case by upper-casing both sides. Signals and instances also match on their alias, which
        /// must then be non-null. A null or empty search clears every mark. UpdateOverviewRuler
        /// turns the marks into ruler markers, but this method does not call it.
        /// </summary>
        public void UpdateMatched(string searchString)
        {
            if (!this.IsInitialized) return;

            foreach (var instance in this.Instances)
            {
                foreach (var signal in instance.Signals)
                {
                    if (signal.AltModes != null)
                    {
                        foreach (var altMode in signal.AltModes)
                        {
                            if (!string.IsNullOrEmpty(searchString))
                            {
                                // With the search "txd", an alt mode whose text is "ABC_TXD"
                                // matches, because both sides compare in upper case.
                                altMode.IsMatched = (altMode.ToString().ToUpper().Contains(searchString.ToUpper()));
                            }
                            else
                            {
                                altMode.IsMatched = false;
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(searchString))
                    {
                        signal.IsMatched = (signal.ToString().ToUpper().Contains(searchString.ToUpper())) ||
                            (signal.Alias.ToUpper().Contains(searchString.ToUpper()));
                    }
                    else
                    {
                        signal.IsMatched = false;
                    }
                }

                if (!string.IsNullOrEmpty(searchString))
                {
                    instance.IsMatched = (instance.ToString().ToUpper().Contains(searchString.ToUpper())) ||
                        (instance.Alias.ToUpper().Contains(searchString.ToUpper()));
                }
                else
                {
                    instance.IsMatched = false;
                }
            }
        }

        /// <summary>
        /// Recomputes the tri-state IsConflicted of every signal and alt mode from DesignedInBalls.
        /// A value is true when its ball holds its mode together with at least one other mode. It
        /// is false when the ball is not designed in or holds only its own mode. It is null when
        /// the ball is designed in with other modes only. Only conflicted signals add to
        /// ConflictedCount.
        /// </summary>
        public void UpdateConflicts()
        {
            if (!this.IsInitialized) return;

            // Reset before the walk, so the count reflects this pass only.
            ConflictedCount = 0;
            foreach (var instance in this.Instances)
            {
                foreach (var signal in instance.Signals)
                {
                    if (signal.AltModes != null)
                    {
                        foreach (var altMode in signal.AltModes)
                        {
                            // Example: if ball A3 lists modes m1 and m2, alt modes for m1 and m2
                            // on A3 become true, an alt mode for m3 on A3 becomes null, and one on
                            // an undesigned ball becomes false.
                            if (this.DesignedInBalls.ContainsKey(altMode.RoutingInfo.Ball))
                            {
                                if (this.DesignedInBalls[altMode.RoutingInfo.Ball].Contains(altMode.RoutingInfo.Mode))
                                {
                                    if (this.DesignedInBalls[altMode.RoutingInfo.Ball].Count > 1)
                                    {
                                        altMode.IsConflicted = true;
                                    }
                                    else
                                    {
                                        altMode.IsConflicted = false;
                                    }
                                }
                                else
                                {
                                    altMode.IsConflicted = null;
                                }
                            }
                            else
                            {
                                altMode.IsConflicted = false;
                            }
                        }
                    }

                    // Signals follow the same rule using their current routing. Two signals routed
                    // as m1 and m2 on A3 are both true, so the count rises by two.
                    if (this.DesignedInBalls.ContainsKey(signal.CurrentRouting.Ball))
                    {
                        if (this.DesignedInBalls[signal.CurrentRouting.Ball].Contains(signal.CurrentRouting.Mode))
                        {
                            if (this.DesignedInBalls[signal.CurrentRouting.Ball].Count > 1)
                            {
                                signal.IsConflicted = true;
                                ConflictedCount++;
                            }
                            else
                            {
                                signal.IsConflicted = false;
                            }
                        }
                        else
                        {
                            signal.IsConflicted = null;
                        }
                    }
                    else
                    {
                        signal.IsConflicted = false;
                    }
                }
            }

            // The ruler is redrawn after the flags change. The summary notifications go out last,
            // so bindings read the new count.
            this.UpdateOverviewRuler();

            OnPropertyChanged("ConflictedDesc");
            OnPropertyChanged("ConflictedBrush");
        }

        /// <summary>
        /// Draws a small marker on the main window's overview canvas for each matched instance and
        /// each matched or conflicted signal or alt mode. Each marker takes that node's Background
        /// colour and keeps the node in its Tag. Its top is proportional to the node's position in
        /// FlatTree.
        /// </summary>
        public void UpdateOverviewRuler()
        {
            var borders = new List<Border>();
            foreach (var item in this.FlatTree)
            {
                if (item is InstanceViewModel)
                {
                    var instModel = item as InstanceViewModel;
                    if (instModel.IsMatched)
                    {
                        var border = new Border();
                        border.Background = instModel.Background;
                        border.ToolTip = instModel.ToString();
                        border.Tag = instModel;
                        borders.Add(border);
                    }
                }
                else if (item is SignalViewModel)
                {
                    var sigModel = item as SignalViewModel;
                    if (sigModel.IsMatched || sigModel.IsConflicted == true)
                    {
                        var border = new Border();
                        border.Background = sigModel.Background;
                        border.ToolTip = string.Format("{0}.{1}", sigModel.Instance.ToString(), sigModel.ToString());
                        border.Tag = sigModel;
                        borders.Add(border);
                    }
                }
                else if (item is AltModeViewModel)
                {
                    var altModeModel = item as AltModeViewModel;
                    if (altModeModel.IsMatched || altModeModel.IsConflicted == true)
                    {
                        var border = new Border();
                        border.Background = altModeModel.Background;
                        border.ToolTip = altModeModel.ToString();
                        border.Tag = altModeModel;
                        borders.Add(border);
                    }
                }
            }

            // The gap spreads FlatTree over the canvas height. With an ActualHeight of 400 and 200
            // nodes, the gap is 2, so the node at index 50 gets its marker at 100.
            var height = ((MainWindow)Application.Current.MainWindow).SignalTreeOverviewRuler.ActualHeight;
            var gap = height / this.FlatTree.Count;
            ((MainWindow)Application.Current.MainWindow).SignalTreeOverviewRuler.Children.Clear();
            // Old markers were removed above, so the canvas holds only this pass. Each FlatTree
            // read builds a new list, in which IndexOf looks up the node kept in the marker's Tag.
            foreach (var border in borders)
            {
                Canvas.SetTop(border, gap * this.FlatTree.IndexOf(border.Tag));
                Canvas.SetLeft(border, 3);
                border.Height = 4;
                border.Width = 10;
                ((MainWindow)Application.Current.MainWindow).SignalTreeOverviewRuler.Children.Add(border);
            }
        }

        /// <summary>
        /// Rebuilds the design table from scratch. It adds a title row, a summary row and a header
        /// row. Then, for each checked or partly checked instance in comparer order, it adds an
        /// instance row followed by one row per checked signal. The layout has eight columns, seen
        /// in the spans 5 + 3, 8 and 1 + 7. While walking the signals it also adds each checked
        /// signal's GridLabel to the ball grid and removes the labels of unchecked ones.
        /// </summary>
        public void UpdateDocument()
        {
            if (!this.IsInitialized) return;

            var ballGrid = ((MainWindow)Application.Current.MainWindow).BallGrid;
            // Only the rows of the first row group are cleared and refilled; the table's column
            // definitions are left as they are.
            this.DesignTable.RowGroups[0].Rows.Clear();

            this.DesignTable.CellSpacing = 0;
            // row is the index of the next row to add, so Rows[row] addresses the row just added
            // until row is advanced.
            int row = 0;

            //
            //  Add title line - Chip - Board / Board Rev.
            //
            var titleLine = new Paragraph(new Bold(new Run(this.Chip)));
            // A missing board, revision or version falls back to placeholder text in angle
            // brackets.
            titleLine.Inlines.Add(new Bold(new Run(String.Format(" - {0}",
                    string.IsNullOrEmpty(this.PinMuxDesign.Board) ? "<board>" : this.PinMuxDesign.Board))));
            titleLine.Inlines.Add(new Bold(new Run(String.Format(" Rev. {0}",
                    string.IsNullOrEmpty(this.PinMuxDesign.BoardRevision) ? "<board revision>" : this.PinMuxDesign.BoardRevision))));
            titleLine.Padding = new Thickness(5, 5, 0, 5);
            var versionLine = new Paragraph(new Run(String.Format("( IOMux Design File Version: r{0} )",
                    string.IsNullOrEmpty(this.PinMuxDesign.Version) ? "<version>" : this.PinMuxDesign.Version)));
            versionLine.TextAlignment = TextAlignment.Right;
            versionLine.Padding = new Thickness(5, 5, 5, 5);

            this.DesignTable.RowGroups[0].Rows.Add(new TableRow());
            // The title spans five columns and the version three, filling all eight.
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(titleLine));
            this.DesignTable.RowGroups[0].Rows[row].Cells[0].ColumnSpan = 5; 
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(versionLine));
            this.DesignTable.RowGroups[0].Rows[row].Cells[1].ColumnSpan = 3;

            this.DesignTable.RowGroups[0].Rows[row].Background = Brushes.DeepSkyBlue;
            row++;

            //
            //  Add Validity Check line - x of 100 muxed pins in use.
            //
            var validityCheck = new Paragraph(new Run(string.Format("{0}  ", BallUse)));
            
            // The conflict text comes from the count left by the last UpdateConflicts. The loads
            // run that method just before this one so the line is current.
            var conflictedDesc = new Bold(new Run(ConflictedDesc));
            if (ConflictedCount != 0) conflictedDesc.Foreground = Brushes.OrangeRed;
            validityCheck.Padding = new Thickness(5, 0, 0, 5);
            validityCheck.Inlines.Add(conflictedDesc);

            this.DesignTable.RowGroups[0].Rows.Add(new TableRow());
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(validityCheck));
            this.DesignTable.RowGroups[0].Rows[row].Cells[0].ColumnSpan = 8;

            this.DesignTable.RowGroups[0].Rows[row].Background = Brushes.DeepSkyBlue;
            row++;

            //
            //  Add header row.
            //
            this.DesignTable.RowGroups[0].Rows.Add(new TableRow());
            this.DesignTable.RowGroups[0].Rows[row].Background = new SolidColorBrush(Color.FromRgb(0x4F, 0x81, 0xBD));
            this.DesignTable.RowGroups[0].Rows[row].Foreground = Brushes.White;

            // An empty first cell sits above the blank leading cell of the instance and signal
            // rows. Peripheral/Signal spans columns 1 and 2, so Ball and PadNet land above the
            // signal rows' ball and pin cells in columns 3 and 4.
            var emptyCell = new Paragraph();
            emptyCell.Padding = new Thickness(0, 2, 0, 2);
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(emptyCell));
            // Cell borders form one outline: every cell has top and bottom edges, the first cell
            // also a left edge, and the last cell of the Comments or SharedPins layout a right
            // edge.
            this.DesignTable.RowGroups[0].Rows[row].Cells[0].BorderThickness = new Thickness(1, 1, 0, 1);
            this.DesignTable.RowGroups[0].Rows[row].Cells[0].BorderBrush = Brushes.Black;

            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new Bold(new Run("Peripheral/Signal")))));
            this.DesignTable.RowGroups[0].Rows[row].Cells[1].BorderThickness = new Thickness(0, 1, 0, 1);
            this.DesignTable.RowGroups[0].Rows[row].Cells[1].BorderBrush = Brushes.Black;
            this.DesignTable.RowGroups[0].Rows[row].Cells[1].ColumnSpan = 2;
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new Bold(new Run("Ball")))));
            this.DesignTable.RowGroups[0].Rows[row].Cells[2].BorderThickness = new Thickness(0, 1, 0, 1);
            this.DesignTable.RowGroups[0].Rows[row].Cells[2].BorderBrush = Brushes.Black;
            this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new Bold(new Run("PadNet Name (Routing)")))));
            this.DesignTable.RowGroups[0].Rows[row].Cells[3].BorderThickness = new Thickness(0, 1, 0, 1);
            this.DesignTable.RowGroups[0].Rows[row].Cells[3].BorderBrush = Brushes.Black;

            if (this.ViewMode == DataViewMode.Comments)
            {
                this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new Bold(new Run("Power Group")))));
                this.DesignTable.RowGroups[0].Rows[row].Cells[4].BorderThickness = new Thickness(0, 1, 0, 1);
                this.DesignTable.RowGroups[0].Rows[row].Cells[4].BorderBrush = Brushes.Black;
                this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new Bold(new Run("GPIO")))));
                this.DesignTable.RowGroups[0].Rows[row].Cells[5].BorderThickness = new Thickness(0, 1, 0, 1);
                this.DesignTable.RowGroups[0].Rows[row].Cells[5].BorderBrush = Brushes.Black;
                this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new InlineUIContainer(new TextBlock(new Bold(new Run("Signal Notes")))))));
                this.DesignTable.RowGroups[0].Rows[row].Cells[6].BorderThickness = new Thickness(0, 1, 1, 1);
                this.DesignTable.RowGroups[0].Rows[row].Cells[6].BorderBrush = Brushes.Black;
            }
            else if (this.ViewMode == DataViewMode.SharedPins)
            {
                // Shared Signals spans columns 5 to 7, lining up with the three-column
                // shared-signals cell of each signal row in this mode.
                this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(new Paragraph(new InlineUIContainer(new TextBlock(new Bold(new Run("Shared Signals")))))));
                this.DesignTable.RowGroups[0].Rows[row].Cells[4].BorderThickness = new Thickness(0, 1, 1, 1);
                this.DesignTable.RowGroups[0].Rows[row].Cells[4].BorderBrush = Brushes.Black;
                this.DesignTable.RowGroups[0].Rows[row].Cells[4].ColumnSpan = 3;
            }
            row++;

            //
            //  Add design info.
            //
            var instances = new List<InstanceViewModel>(this.Instances);
            // Sorting a copy keeps the bound Instances collection, and so the tree, in its own
            // order.
            instances.Sort(InstanceViewModelComparer.Default);
            foreach (var instance in instances)
            {
                // A null IsChecked is the partly checked state, so an instance with only some
                // signals checked still gets its block. An instance that is fully unchecked has
                // all its grid labels removed in the else branch.
                if (instance.IsChecked == true || (instance.IsChecked == null))
                {
                    // Add instance row.
                    var instanceCell = new Paragraph(new Bold(new Run(instance.Alias)));
                    // The signal count follows the bold alias, and a non-empty PowerStatus is
                    // appended after it in red bold.
                    instanceCell.Inlines.Add(new Run(String.Format(" {0}", instance.SignalCount)));
                    instanceCell.Foreground = (instance.IsConflicted == true) ? Brushes.OrangeRed : Brushes.Black;
                    if (!string.IsNullOrEmpty(instance.PowerStatus))
                    {
                        var powerCell = new Bold(new Run(String.Format("  {0}", instance.PowerStatus)));
                        powerCell.Foreground = Brushes.Red;
                        instanceCell.Inlines.Add(powerCell);
                    }
                    instanceCell.Padding = new Thickness(0, 3, 0, 0);

                    var instRow = new TableRow();
                    // The Tag marks instance rows so ComposeCode can find them. The tooltip shows
                    // the instance's ConfigCode until ComposeCode replaces it.
                    instRow.Tag = instance;
                    ToolTipService.SetShowOnDisabled(instRow, true);
                    ToolTipService.SetShowDuration(instRow, 50000);
                    instRow.ToolTip = instance.ConfigCode;

                    // A ContentPresenter header with RecognizesAccessKey off shows underscores in
                    // the text as written, rather than as access-key markers.
                    var header = new ContentPresenter { RecognizesAccessKey = false, Content = String.Format("Copy {0} configuration code to clipboard.", instance)};
                    // The copy item's Tag holds the ConfigCode text read now, and
                    // MenuItem_CopyToClipboard_Click puts that text on the clipboard. ComposeCode
                    // later changes only the row tooltip, not this Tag.
                    var instRowMenu1 = new MenuItem { IsCheckable = false, Header = header, Tag = instance.ConfigCode };
                    instRowMenu1.Click += new RoutedEventHandler(MenuItem_CopyToClipboard_Click);

                    instRow.ContextMenu = new ContextMenu();
                    instRow.ContextMenu.Items.Add(instRowMenu1);
                    // ShowOnDisabled lets the menu and tooltip appear even when the row's content
                    // is disabled.
                    ContextMenuService.SetShowOnDisabled(instRow, true);

                    this.DesignTable.RowGroups[0].Rows.Add(instRow);
                    // Column 0 is an empty indent cell, and the instance text spans the remaining
                    // seven columns.
                    this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell()); 
                    this.DesignTable.RowGroups[0].Rows[row].Cells.Add(new TableCell(instanceCell));
                    this.DesignTable.RowGroups[0].Rows[row].Cells[1].ColumnSpan = 7;
                    
                    this.DesignTable.RowGroups[0].Rows[row].Background = Brushes.LightSkyBlue;
                    row++;

                    var signals = new List<SignalViewModel>(instance.Signals);
                    signals.Sort(SignalViewModelComparer.Default);
                    // Counts only the rows added for this instance; it drives the alternating
                    // background and the final advance of row.
                    var sigCount = 0;
                    foreach (var signal in signals)
                    {
                        if (signal.IsChecked == true)
                        {
                            var col1 = new Paragraph(new Run(signal.Alias));
                            var col2 = new Paragraph(new Run(signal.CurrentRouting.Ball));
                            // Muxed signals show the pad name with the current mode in
                            // parentheses, and others show the routing pad's name alone.
                            var pinName = signal.IsMuxed ? string.Format("{0} ({1})", signal.Pad.Name, signal.CurrentRouting.Mode.Name) : signal.CurrentRouting.Pad.Name;
                            var col3 = new Paragraph(new Run(pinName));

                            // The voltage prints with three decimals before the power group name,
                            // so 1.8 V gives "1.800V - " followed by the group. The routing pad
                            // must have a power group here, since its Name is read directly.
                            var powerString = string.Format("{1:F3}V - {0}",
                                signal.CurrentRouting.Pad.PowerGroup.Name,
                                PowerSetting.GetVoltage(this.PinMuxDesign.PowerSettings, signal.CurrentRouting.Pad.PowerGroup.Name));
                            var col4 = new Paragraph(new Run(powerString));
                            var col5 = new Paragraph();
                            var col6 = new Paragraph();
                            var col7 = new Paragraph(new InlineUIContainer(new TextBlock(new Run(signal.Comment))));

                            // A conflicted signal turns its first six paragraphs orange-red, while
                            // the comment stays green.
                            var rowColor = (signal.IsConflicted == true)  ? Brushes.OrangeRed : Brushes.Black;
                            col1.Foreground =
                                col2.Foreground =
                                    col3.Foreground =
                                        col4.Foreground =
                                            col5.Foreground =
                                                col6.Foreground = rowColor;
                            col7.Foreground = Brushes.Green;

                            var signalRow = new TableRow();
                            // Two empty cells indent the signal under its instance; alias, ball
                            // and pin then fill columns 2 to 4.
                            signalRow.Cells.Add(new TableCell());
                            signalRow.Cells.Add(new TableCell());
                            signalRow.Cells.Add(new TableCell(col1));
                            signalRow.Cells.Add(new TableCell(col2));
                            signalRow.Cells.Add(new TableCell(col3));

                            // The header contains an underscore between the aliases, which a plain
                            // string header would turn into an access key; the ContentPresenter
                            // keeps it visible.
                            var header2 = new ContentPresenter { RecognizesAccessKey = false, Content = String.Format("Edit comment for {0}_{1} signal...", instance.Alias, signal.Alias) };
                            var signalRowMenu1 = new MenuItem { IsCheckable = false, Header = header2, Tag = signal };
                            signalRowMenu1.Click += new RoutedEventHandler(MenuItem_AddComment_Click);
                            signalRow.ContextMenu = new ContextMenu();
                            signalRow.ContextMenu.Items.Add(signalRowMenu1);
                            ContextMenuService.SetShowOnDisabled(signalRow, true);
                            ToolTipService.SetShowOnDisabled(signalRow, true);

                            if (signal.IsMuxed)
                            {
                                // Lists every other customer mode on this signal's pad, skipping
                                // the signal's own. The closing parenthesis comes after the final
                                // mode once the signal's own mode has been passed, or after the
                                // one before last while it has not. Modes [A, self, B] and [A, B,
                                // self] both give "(A, B)".
                                var matchingAltModes = signal.Pad.CustomerModes;
                                var last = matchingAltModes.Count - 1;
                                var foundSelf = false;
                                for (int index = 0; index < matchingAltModes.Count; index++)
                                {
                                    // The opening parenthesis is added at index 0 before the self
                                    // check, so it is written even when the first mode is the
                                    // signal's own.
                                    if (index == 0)
                                        col5.Inlines.Add("(");

                                    if (matchingAltModes[index].SignalRef == signal.Signal.Name)
                                    {
                                        foundSelf = true;
                                        continue;
                                    }
                                    
                                    // Finds the other signal's view model across all instances of
                                    // the chip. Single needs exactly one signal with that name and
                                    // throws on none or several.
                                    var otherSig = (from i in signal.Instance.Chip.Instances
                                                   from s in i.Signals
                                                   where s.Signal.Name == matchingAltModes[index].SignalRef select s).Single();
                                    Inline label = new Run(string.Format("{0}.{1}", otherSig.Instance.Name, otherSig.Name));
                                    
                                    // The other signal is bold when this mode is designed in on
                                    // that signal's current ball.
                                    if (DesignedInBalls.ContainsKey(otherSig.CurrentRouting.Ball) &&
                                            DesignedInBalls[otherSig.CurrentRouting.Ball].Contains(matchingAltModes[index]))
                                        label = new Bold(label);

                                    col5.Inlines.Add(label);
                                    if ((index == last && foundSelf) || 
                                        (index == last - 1 && !foundSelf))
                                        col5.Inlines.Add(new Run(")"));
                                    else
                                       col5.Inlines.Add(new Run(", "));

                                    // Other signals whose names start with GPIO are also written
                                    // into the GPIO column shown by the Comments view.
                                    if (otherSig.Name.StartsWith("GPIO"))
                                    {
                                        col6.Inlines.Add(new Run(String.Format("{0}.{1}", otherSig.Instance.Name, otherSig.Name)));
                                    }
                                }
                            }
                            else
                            {
                                col5.Inlines.Add(new Run("(Not muxed)"));
                            }

                            // SharedPins puts the comment in the row tooltip and the shared list
                            // in a three-column cell. Comments puts the shared list's plain text
                            // in the tooltip and shows power, GPIO and notes. Other modes add
                            // neither, so their rows end at column 4.
                            if (this.ViewMode == DataViewMode.SharedPins)
                            {
                                if (!string.IsNullOrEmpty(signal.Comment))
                                    signalRow.ToolTip = signal.Comment;

                                signalRow.Cells.Add(new TableCell(col5));
                                signalRow.Cells[5].ColumnSpan = 3;
                            }
                            else if (this.ViewMode == DataViewMode.Comments)
                            {
                                // TextRange flattens the inlines of col5 to plain text, including
                                // the parentheses and separators.
                                var text = new TextRange(col5.ContentStart, col5.ContentEnd);
                                if (!string.IsNullOrEmpty(text.Text))
                                    signalRow.ToolTip = text.Text;

                                signalRow.Cells.Add(new TableCell(col4));
                                signalRow.Cells.Add(new TableCell(col6));
                                signalRow.Cells.Add(new TableCell(col7));
                            }
                            this.DesignTable.RowGroups[0].Rows.Add(signalRow);

                            // Rows[row + sigCount] is the row just added, because row still points
                            // at this instance's first signal row. Even positions get ivory and
                            // odd ones alice blue.
                            if (sigCount % 2 != 0)
                                this.DesignTable.RowGroups[0].Rows[row + sigCount].Background = Brushes.AliceBlue;
                            else
                                this.DesignTable.RowGroups[0].Rows[row + sigCount].Background = Brushes.Ivory;
                            sigCount++;

                            // A WPF element can have only one visual parent, so a label the grid
                            // already holds is not added again.
                            if (!ballGrid.Children.Contains(signal.GridLabel))
                            {
                                ballGrid.Children.Add(signal.GridLabel);
                            }
                        }
                        else
                        {
                            ballGrid.Children.Remove(signal.GridLabel);
                        }
                    }
                    // Moves row past this instance's signal rows, so the next instance row is
                    // indexed correctly.
                    row += sigCount;
                }
                else
                {
                    foreach (var signal in instance.Signals)
                    {
                        ballGrid.Children.Remove(signal.GridLabel);
                    }
                }
            }

            // Also marks the design dirty whenever a handler is attached, through
            // OnPropertyChanged.
            OnPropertyChanged("DesignTable");
        }

        /// <summary>
        /// Replaces the tooltip of each instance row in the current table with code freshly
        /// composed in the current CodeStyle. Rows are found by their InstanceViewModel Tag, so
        /// this must follow UpdateDocument. A later UpdateDocument brings back the ConfigCode
        /// tooltips.
        /// </summary>
        public void ComposeCode()
        {
            foreach (var row in this.DesignTable.RowGroups[0].Rows)
            {
                if (row.Tag is InstanceViewModel)
                    row.ToolTip = CodeGenerator.Compose(
                        row.Tag as InstanceViewModel, 
                        this.CodeStyle);
            }
        }

        /// <summary>
        /// Hands the generator the root path, the design record, a snapshot list of the current
        /// instances and the code style.
        /// </summary>
        public void GenerateCode(string codeRoot)
        {
            this.CodeGenerator.GenerateCode(codeRoot, this.PinMuxDesign, this.Instances.ToList(), this.CodeStyle, true);
        }

        /// <summary>
        /// Removes the labels of its last call, tagged with this model, before adding new ones.
        /// </summary>
        public void UpdateDiagram()
        {
            var ballGrid = ((MainWindow)Application.Current.MainWindow).BallGrid;
            // ToList copies the matches first, since removing from Children while enumerating it
            // would end the enumeration with an exception.
            foreach (var oldLabel in ballGrid.Children.OfType<Label>().Where(l => l.Tag == this).ToList())
                ballGrid.Children.Remove(oldLabel);
            foreach (var instance in this.Instances)
            {
                // Uses the same rule as UpdateDocument: checked or partly checked instances, and
                // within them only checked signals.
                if (instance.IsChecked == true || (instance.IsChecked == null))
                {
                    foreach (var signal in instance.Signals)
                    {
                        if (signal.IsChecked == true)
                        {
                            var label = new Label();
                            label.Tag = this;
                            // Conflicted signals show orange-red and others lawn green. Each label
                            // is added after the default ball labels, so it draws over that ball's
                            // cell.
                            label.Background = (signal.IsConflicted == true) ? Brushes.OrangeRed : Brushes.LawnGreen;
                            label.BorderBrush = Brushes.Black;
                            label.BorderThickness = new Thickness(1);
                            label.HorizontalAlignment = HorizontalAlignment.Center;
                            label.VerticalAlignment = VerticalAlignment.Center;
                            var ball = signal.CurrentRouting.Ball;
                            label.Content = ball + Environment.NewLine + signal.Name;
                            // Package.RowIndex and ColumnIndex turn the ball name into its grid
                            // cell, the same mapping the constructor uses for perimeter balls.
                            Grid.SetRow(label, ChipModel.Package.RowIndex(ball));
                            Grid.SetColumn(label, ChipModel.Package.ColumnIndex(ball));
                            ballGrid.Children.Add(label);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the comment dialog for the signal held in the clicked item's Tag, titled with the
        /// instance alias and signal alias joined by an underscore. On OK it stores the text and
        /// lets the signal refresh through UpdateComment. It rebuilds the document only when loaded
        /// with AutoUpdate on.
        /// </summary>
        void MenuItem_AddComment_Click(object sender, RoutedEventArgs e)
        {
            var signalModel = (SignalViewModel)((MenuItem)(e.Source)).Tag;
            
            // The mouse position is taken relative to the design text box and converted to screen
            // coordinates. It is then moved 20 pixels right and down, so the dialog opens beside
            // the pointer.
            Point relPt = Mouse.GetPosition(((MainWindow)Application.Current.MainWindow).DesignTextBox);
            Point ptScreen = ((MainWindow)Application.Current.MainWindow).DesignTextBox.PointToScreen(relPt);
            ptScreen.X += 20;
            ptScreen.Y += 20;
                
            var dlg = new AddCommentDialog(Application.Current.MainWindow, String.Format("{0}_{1}", signalModel.Instance.Alias, signalModel.Alias), ptScreen, signalModel.Comment);
            if (dlg.ShowDialog() == true)
            {
                signalModel.Comment = dlg.CommentTextBox.Text;
                signalModel.UpdateComment();

                if (this.IsLoaded && this.AutoUpdate)
                {
                    this.UpdateDocument();
                }
            }
        }

        void MenuItem_CopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // The item's Tag is the text to copy, set when UpdateDocument built the instance row
            // menu.
            var text = (string)((MenuItem)(e.Source)).Tag;
            Clipboard.SetText(text);
        }

        /// <summary>
        /// Writes the design in the format picked by the file extension, matched case-sensitively.
        /// .xml serializes PinMuxDesign, .rtf and .txt save the main window's design document, and
        /// .csv writes a flat signal list; any other extension writes nothing. Only the .xml branch
        /// sets success, so the result is true only after a completed XML save. Errors are shown in
        /// a message box rather than thrown.
        /// </summary>
        public bool SaveDesign(string filename)
        {
            this.IsWorking = true;

            var success = false;
            var ext = Path.GetExtension(filename);
            switch (ext)
            {
                case ".xml":
                    {
                        var settings = new List<SignalDesign>();
                        foreach (var instance in this.Instances)
                        {
                            foreach (var signal in instance.Signals)
                            {
                                // An entry is saved when the signal is checked or when the signal
                                // or its instance was renamed, so renames persist even for
                                // unchecked signals.
                                if (signal.IsChecked == true || signal.IsRenamed || instance.IsRenamed)
                                {
                                    var signalDesign = new SignalDesign();
                                    signalDesign.Name = signal.Name;
                                    // Alias is written only for renamed signals; otherwise it is
                                    // null.
                                    signalDesign.Alias = signal.IsRenamed ? signal.Alias : null;
                                    signalDesign.NativeInstance = signal.NativeInstance;
                                    signalDesign.Instance = instance.Name;
                                    signalDesign.InstanceAlias = instance.Alias;
                                    signalDesign.IsChecked = signal.IsChecked == true;
                                    signalDesign.Comment = signal.Comment;
                                    // The saved routing's ball is what LoadDesign uses to check
                                    // the matching alt mode again.
                                    signalDesign.Routing = signal.CurrentRouting;

                                    var regDesigns = new List<RegisterDesign>();
                                    foreach (var reg in signal.Registers)
                                    {
                                        regDesigns.Add(new RegisterDesign(reg.Name, reg.AddressStr, reg.ValueStr));
                                    }
                                    // Registers stays null for a signal with no registers.
                                    if (regDesigns.Count > 0)
                                        signalDesign.Registers = regDesigns.ToArray();

                                    settings.Add(signalDesign);
                                }
                            }
                        }

                        // Chip and package are taken from the model again before serializing,
                        // replacing any values a load copied in from a file.
                        this.PinMuxDesign.Chip = this.ChipModel.Description;
                        this.PinMuxDesign.Package = this.ChipModel.Package.Name;
                        this.PinMuxDesign.SignalDesigns = settings.ToArray();

                        try
                        {
                            var mySerializer = new XmlSerializer(typeof(PinMuxDesign));
                            var xmlSettings = new XmlWriterSettings();
                            xmlSettings.Indent = true;
                            // Output is indented, with a single \n as the line break on every
                            // platform.
                            xmlSettings.NewLineChars = "\n";
                            // XmlWriter.Create replaces an existing file. Disposal at the end of
                            // the using block flushes and closes it before success is set.
                            using (var outStream = XmlWriter.Create(filename, xmlSettings))
                                mySerializer.Serialize(outStream, this.PinMuxDesign);
                            success = true;
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }

                        break;
                    }

                case ".rtf":
                    {
                        try
                        {
                            using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                // Saves the entire content of the main window's design text box in
                                // RTF form. FileMode.Create truncates any existing file.
                                var docText = new TextRange(((MainWindow)Application.Current.MainWindow).DesignTextBox.Document.ContentStart, ((MainWindow)Application.Current.MainWindow).DesignTextBox.Document.ContentEnd);
                                docText.Save(fileStream, DataFormats.Rtf);
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }

                        break;
                    }

                case ".txt":
                    {
                        try
                        {
                            using (var fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
                            {
                                // Same as the RTF case, but DataFormats.Text saves the document as
                                // plain text without formatting.
                                var docText = new TextRange(((MainWindow)Application.Current.MainWindow).DesignTextBox.Document.ContentStart, ((MainWindow)Application.Current.MainWindow).DesignTextBox.Document.ContentEnd);
                                docText.Save(fileStream, DataFormats.Text);
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }

                        break;
                    }

                case ".csv":
                    {
                        var csvDesign = "Chip,Package,Board,Board Rev.,Design Version" + Environment.NewLine;
                        // The second line holds the values and is followed by one blank line,
                        // because the format writes NewLine twice. Chip and package go in
                        // unquoted, while board, revision and version pass through CsvField.
                        csvDesign += String.Format("{0},{1},{2},{3},{4}{5}{5}",
                            PinMuxDesign.Chip,
                            PinMuxDesign.Package, 
                            CsvField(PinMuxDesign.Board), 
                            CsvField(PinMuxDesign.BoardRevision), 
                            CsvField(PinMuxDesign.Version),
                            Environment.NewLine);
                        // The header names three register pairs, but each signal row gets as many
                        // address,value pairs as it has registers.
                        csvDesign += "Ball,Name,PowerGroup,Instance.Signal,Instance-Alias.Signal-Alias,Comment,Register,Value, Register,Value,Register,Value" + Environment.NewLine;
                        // The export includes every signal that is not explicitly unchecked, plus
                        // every signal that is not muxed. Typed names and comments are quoted where
                        // they hold a comma, quote or line break, so the columns stay in place.
                        var designSigs = 
                            from i in Instances
                            from s in i.Signals
                            where s.IsChecked != false || s.IsMuxed == false
                            select s;
                        foreach (var sig in designSigs)
                        {
                            // The ball comes from the pad's first connection, and a pad without a
                            // power group writes an empty field.
                            csvDesign += String.Format("{0},{1},{2},{3}.{4},{5},{6}",
                                sig.Pad.Connections[0].Ball,
                                sig.Pad.Name,
                                sig.Pad.PowerGroup == null ? "" : sig.Pad.PowerGroup.Name,
                                sig.NativeInstance, 
                                sig.Name, 
                                CsvField(sig.Instance.Alias + "." + sig.Alias), 
                                CsvField(sig.Comment));

                            foreach (var reg in sig.Registers)
                            {
                                csvDesign += String.Format(",{0},{1}",
                                    reg.AddressStr,
                                    reg.ValueStr);
                            }

                            csvDesign += "" + Environment.NewLine;
                        }

                        try
                        {
                            // Trim drops the final line break, along with any leading or trailing
                            // whitespace, before writing. WriteAllText replaces an existing file.
                            File.WriteAllText(filename, csvDesign.Trim());
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }

                        break;
                    }
            }

            this.IsWorking = false;

            return success;
        }

        /// <summary>
        /// Quotes a CSV field that holds a comma, a quote or a line break, doubling its quotes.
        /// </summary>
        static string CsvField(string text)
        {
            // Example: a,b becomes "a,b", and 2" pin becomes "2"" pin". Null, and text with none
            // of the four characters, come back unchanged.
            if (text == null || text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Design entries whose IsChecked is false are loaded too, so their aliases, comments and
        /// routings survive. Unresolved signals, registers or power groups open chooser dialogs. If
        /// the signal chooser returns None, the load stops right away, with IsLoaded set again and
        /// IsWorking cleared.
        /// </summary>
        public void LoadDesign(PinMuxDesign design)
        {
            // IsLoaded stays false for the whole load. This keeps DesignSetting_PropertyChanged
            // from rebuilding the document as each voltage or header value is set.
            this.IsLoaded = false;
            this.IsWorking = true;

            if (design.SignalDesigns != null)
            {
                foreach (var signalDesign in design.SignalDesigns)
                {
                    // The copy is taken for each entry, so instances added for external modules by
                    // earlier entries can be found by later ones.
                    var instances = new List<InstanceViewModel>(Instances);
                    // Signals are matched by name across all instances; SingleOrDefault throws if
                    // two signal view models share that name.
                    SignalViewModel signalModel = (from i in instances from s in i.Signals where s.Name == signalDesign.Name select s).SingleOrDefault();

                    InstanceViewModel declInstance = null, curInstance = null;
                    declInstance = instances.Find(instModel => instModel.Name == signalDesign.NativeInstance);

                    if (declInstance == null || signalModel == null)
                    {
                        var chooser = new SignalChooserDialog(Application.Current.MainWindow, signalDesign, this.Chip, instances);
                        // The chooser is shown only when its Result is not already OK after
                        // construction. OK takes its selections. Any result other than OK or None
                        // leaves the failed lookup as it was.
                        if (chooser.Result != MessageBoxResult.OK)
                            chooser.ShowDialog();

                        if (chooser.Result == MessageBoxResult.OK)
                        {
                            declInstance = chooser.InstanceChoices.SelectedItem as InstanceViewModel;
                            signalModel = chooser.SignalChoices.SelectedItem as SignalViewModel;
                        }
                        else if (chooser.Result == MessageBoxResult.None)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.",
                                "Invalid Design File",
                                MessageBoxButton.OK, MessageBoxImage.Stop);
                            this.IsLoaded = true;
                            this.IsWorking = false;
                            return;
                        }

                        // If the lookup is still unresolved after the chooser, the entry is
                        // reported and skipped, and the load goes on with the next one.
                        if (declInstance == null || signalModel == null)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                String.Format("Signal {0} {1} was not loaded.", signalDesign.NativeInstance, signalDesign.Name),
                                "Invalid Design File",
                                MessageBoxButton.OK, MessageBoxImage.Stop);

                            continue;
                        }
                    }

                    // Alias, checked state and comment are copied as saved, including a null
                    // alias.
                    signalModel.Alias = signalDesign.Alias;
                    signalModel.IsChecked = signalDesign.IsChecked;
                    signalModel.Comment = signalDesign.Comment;

                    if (signalModel.IsMuxed)
                    {
                        // Checks the alt mode routed to the saved ball. Single throws unless
                        // exactly one alt mode uses that ball.
                        signalModel.AltModes.Single(m => m.RoutingInfo.Ball == signalDesign.Routing.Ball).IsChecked = true;
                    }

                    // Set register values
                    if (signalDesign.Registers != null)
                    {
                        foreach (var designReg in signalDesign.Registers)
                        {
                            // Registers are looked up by name among the signal's own registers. An
                            // unknown name goes through the register chooser, and a name still
                            // unresolved is reported and skipped.
                            ChipModel.Register modelReg = signalModel.Registers.Find(r => r.Name == designReg.Name);
                            if (modelReg == null)
                            {
                                var regChooser = new DataChooserDialog(Application.Current.MainWindow, designReg.Name, this.Chip, signalModel.Registers);
                                if (regChooser.Result != MessageBoxResult.OK)
                                    regChooser.ShowDialog();

                                if (regChooser.Result == MessageBoxResult.OK)
                                {
                                    modelReg = regChooser.Choices.SelectedItem as ChipModel.Register;
                                }
                                if (modelReg == null)
                                {
                                    MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                        String.Format("Could not find {0} register in chip database.", designReg.Name), 
                                        "Invalid Design File", 
                                        MessageBoxButton.OK, MessageBoxImage.Stop);
                                }
                            }

                            // A register is written only when its value differs from the saved
                            // one.
                            if (modelReg != null && modelReg.Value != designReg.Value)
                                modelReg.Value = designReg.Value;
                        }
                    }

                    // EXTERNAL/ABSTRACT MODULES +
                    if (signalDesign.NativeInstance != signalDesign.Instance)
                    {
                        // The signal was saved under another instance than its native one. It
                        // moves to the instance with the saved name and alias, or to a new
                        // NewModule instance appended to Instances. Both the target and the native
                        // instance then recheck their checked state.
                        curInstance = instances.Find(instModel => instModel.Name == signalDesign.Instance && instModel.Alias == signalDesign.InstanceAlias);
                        if (curInstance == null)
                        {
                            curInstance = new InstanceViewModel(new ChipModel.Instance("NewModule"), this);
                            this.Instances.Add(curInstance);
                        }

                        curInstance.Alias = signalDesign.InstanceAlias;
                        signalModel.Instance = curInstance;
                        curInstance.Signals.Add(signalModel);
                        curInstance.VerifyCheckState();
                        declInstance.Signals.Remove(signalModel);
                        declInstance.VerifyCheckState();
                    }
                    else if (signalDesign.Instance != signalDesign.InstanceAlias)
                    {
                        // Otherwise, a saved alias that differs from the instance name renames the
                        // native instance.
                        declInstance.Alias = signalDesign.InstanceAlias;
                    }
                }
            }

            // Set power values
            if (design.PowerSettings != null)
            {
                foreach (var designPowerSetting in design.PowerSettings)
                {
                    // Power settings are matched by name; SingleOrDefault throws if two settings
                    // share that name.
                    PowerSetting powerSetting = this.PinMuxDesign.PowerSettings.SingleOrDefault(s => s.Name == designPowerSetting.Name);
                    if (powerSetting == null)
                    {
                        var powerChooser = new DataChooserDialog(Application.Current.MainWindow, designPowerSetting.Name, this.Chip, this.PinMuxDesign.PowerSettings.ToList());
                        if (powerChooser.Result != MessageBoxResult.OK)
                            powerChooser.ShowDialog();

                        if (powerChooser.Result == MessageBoxResult.OK)
                        {
                            powerSetting = powerChooser.Choices.SelectedItem as PowerSetting;
                        }
                        if (powerSetting == null)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                String.Format("Could not find {0} power group in chip database.", designPowerSetting.Name), 
                                "Invalid Design File", 
                                MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                    }
                    if (powerSetting != null)
                    {
                        // Setting Voltage on the existing object keeps its handler attached; no
                        // rebuild happens yet because IsLoaded is false.
                        powerSetting.Voltage = designPowerSetting.Voltage;
                    }
                }
            }

            // The header fields replace the current ones, Chip and Package included, until
            // SaveDesign takes those two from the model again.
            PinMuxDesign.Chip = design.Chip;
            PinMuxDesign.Package = design.Package;
            PinMuxDesign.Board = design.Board;
            PinMuxDesign.BoardRevision = design.BoardRevision;
            PinMuxDesign.Company = design.Company;
            PinMuxDesign.Contact = design.Contact;
            PinMuxDesign.ContactEmail = design.ContactEmail;
            PinMuxDesign.Copyright = design.Copyright;
            PinMuxDesign.Description = design.Description;
            PinMuxDesign.Version = design.Version;

            this.IsLoaded = true;

            if (this.AutoUpdate)
            {
                // Conflicts are recomputed before the document is rebuilt, so its summary line and
                // colours use the new count.
                UpdateConflicts();
                UpdateDocument();
            }

            this.IsWorking = false;
        }

        /// <summary>
        /// Applies a design in the older OldPinMuxDesign shape through the same steps as
        /// LoadDesign. The comment and the ball that selects the alt mode come from each entry's
        /// AltMode.
        /// </summary>
        public void Load_V33_Design(OldPinMuxDesign design)
        {
            this.IsLoaded = false;
            this.IsWorking = true;

            if (design.SignalDesigns != null)
            {
                foreach (var signalDesign in design.SignalDesigns)
                {
                    // Unlike LoadDesign, entries saved as unchecked are skipped entirely, so the
                    // matching signals keep their current alias, comment and routing.
                    if (signalDesign.IsChecked == false) continue;

                    var instances = new List<InstanceViewModel>(Instances);
                    SignalViewModel signalModel = (from i in instances from s in i.Signals where s.Name == signalDesign.Name select s).SingleOrDefault();

                    InstanceViewModel declInstance = null, curInstance = null;
                    declInstance = instances.Find(instModel => instModel.Name == signalDesign.NativeInstance);

                    if (declInstance == null || signalModel == null)
                    {
                        var chooser = new SignalChooserDialog(Application.Current.MainWindow, signalDesign, Chip, instances);
                        // Same chooser rule as LoadDesign: the dialog appears only if Result is
                        // not already OK, and None stops the load.
                        if (chooser.Result != MessageBoxResult.OK)
                            chooser.ShowDialog();

                        if (chooser.Result == MessageBoxResult.OK)
                        {
                            declInstance = chooser.InstanceChoices.SelectedItem as InstanceViewModel;
                            signalModel = chooser.SignalChoices.SelectedItem as SignalViewModel;
                        }
                        else if (chooser.Result == MessageBoxResult.None)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.",
                                "Invalid Design File",
                                MessageBoxButton.OK, MessageBoxImage.Stop);
                            this.IsLoaded = true;
                            this.IsWorking = false;
                            return;
                        }

                        if (declInstance == null || signalModel == null)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                String.Format("Signal {0} {1} was not loaded.", signalDesign.NativeInstance, signalDesign.Name),
                                "Invalid Design File",
                                MessageBoxButton.OK, MessageBoxImage.Stop);

                            continue;
                        }
                    }

                    signalModel.Alias = signalDesign.Alias;
                    signalModel.IsChecked = signalDesign.IsChecked;
                    signalModel.Comment = signalDesign.AltMode.Comment;

                    if (signalModel.IsMuxed)
                    {
                        // The alt mode is picked by the entry's AltMode.BallNumber; Single throws
                        // unless exactly one alt mode uses that ball.
                        signalModel.AltModes.Single(m => m.RoutingInfo.Ball == signalDesign.AltMode.BallNumber).IsChecked = true;
                    }

                    // Set register values
                    if (signalDesign.Registers != null)
                    {
                        foreach (var designReg in signalDesign.Registers)
                        {
                            ChipModel.Register modelReg = signalModel.Registers.Find(r => r.Name == designReg.Name);
                            if (modelReg == null)
                            {
                                var regChooser = new DataChooserDialog(Application.Current.MainWindow, designReg.Name, this.Chip, signalModel.Registers);
                                if (regChooser.Result != MessageBoxResult.OK)
                                    regChooser.ShowDialog();

                                if (regChooser.Result == MessageBoxResult.OK)
                                {
                                    modelReg = regChooser.Choices.SelectedItem as ChipModel.Register;
                                }
                                if (modelReg == null)
                                {
                                    MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                        String.Format("Could not find {0} register in chip database.", designReg.Name),
                                        "Invalid Design File",
                                        MessageBoxButton.OK, MessageBoxImage.Stop);
                                }
                            }

                            if (modelReg != null && modelReg.Value != designReg.Value)
                                modelReg.Value = designReg.Value;
                        }
                    }

                    // EXTERNAL/ABSTRACT MODULES +
                    if (signalDesign.NativeInstance != signalDesign.Instance)
                    {
                        // External-module handling is the same as in LoadDesign: the signal moves
                        // to the named instance, or to a new NewModule one.
                        curInstance = instances.Find(instModel => instModel.Name == signalDesign.Instance && instModel.Alias == signalDesign.InstanceAlias);
                        if (curInstance == null)
                        {
                            curInstance = new InstanceViewModel(new ChipModel.Instance("NewModule"), this);
                            this.Instances.Add(curInstance);
                        }

                        curInstance.Alias = signalDesign.InstanceAlias;
                        signalModel.Instance = curInstance;
                        curInstance.Signals.Add(signalModel);
                        curInstance.VerifyCheckState();
                        declInstance.Signals.Remove(signalModel);
                        declInstance.VerifyCheckState();
                    }
                    else if (signalDesign.Instance != signalDesign.InstanceAlias)
                    {
                        declInstance.Alias = signalDesign.InstanceAlias;
                    }
                }
            }

            // Set power values
            if (design.PowerSettings != null)
            {
                foreach (var designPowerSetting in design.PowerSettings)
                {
                    PowerSetting powerSetting = this.PinMuxDesign.PowerSettings.SingleOrDefault(s => s.Name == designPowerSetting.Name);
                    if (powerSetting == null)
                    {
                        var powerChooser = new DataChooserDialog(Application.Current.MainWindow, designPowerSetting.Name, this.Chip, this.PinMuxDesign.PowerSettings.ToList());
                        if (powerChooser.Result != MessageBoxResult.OK)
                            powerChooser.ShowDialog();

                        if (powerChooser.Result == MessageBoxResult.OK)
                        {
                            powerSetting = powerChooser.Choices.SelectedItem as PowerSetting;
                        }
                        if (powerSetting == null)
                        {
                            MessageBox.Show("All information was not loaded from the design file into the IOMux Tool application.\n\n" +
                                String.Format("Could not find {0} power group in chip database.", designPowerSetting.Name),
                                "Invalid Design File",
                                MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                    }
                    if (powerSetting != null)
                    {
                        powerSetting.Voltage = designPowerSetting.Voltage;
                    }
                }
            }

            PinMuxDesign.Chip = design.Chip;
            PinMuxDesign.Board = design.Board;
            PinMuxDesign.BoardRevision = design.BoardRevision;
            PinMuxDesign.Company = design.Company;
            PinMuxDesign.Contact = design.Contact;
            PinMuxDesign.ContactEmail = design.ContactEmail;
            PinMuxDesign.Copyright = design.Copyright;
            PinMuxDesign.Description = design.Description;
            PinMuxDesign.Version = design.Version;

            this.IsLoaded = true;

            if (this.AutoUpdate)
            {
                // Conflicts first, then the document, so the rebuilt summary uses the new count.
                UpdateConflicts();
                UpdateDocument();
            }

            this.IsWorking = false;
        }

        /// <summary>
        /// Applies the oldest design shape, which groups signals by peripheral. A peripheral
        /// matches the first instance whose Name equals the peripheral's name in lower case. There
        /// are no chooser dialogs, so unmatched peripherals, signals and registers are passed over
        /// without a message.
        /// </summary>
        public void Load_V30_Design(OldPinMuxDesign design)
        {
            this.IsLoaded = false;
            this.IsWorking = true;

            if (design.Peripherals != null)
            {
                foreach (var peripheralDesign in design.Peripherals)
                {
                    foreach (var instanceModel in this.Instances)
                    {
                        if (peripheralDesign.Name.ToLower() == instanceModel.Name)
                        {
                            foreach (var signalDesign in peripheralDesign.SignalDesigns)
                            {
                                foreach (var signalModel in instanceModel.Signals)
                                {
                                    // Matches on a suffix of the saved port string. The first
                                    // signal in Signals order that matches is checked and takes
                                    // the saved comment, and the loop then stops.
                                    if (signalDesign.AltMode.Port.EndsWith(signalModel.Name))
                                    {
                                        signalModel.IsChecked = true;
                                        signalModel.Comment = signalDesign.AltMode.Comment;
                                        if (signalModel.AltModes == null)
                                        {
                                            // Not muxed.
                                            break;
                                        }

                                        // Only an alt mode whose mode name and ball both match the
                                        // saved ones is checked; if none matches, no alt mode
                                        // changes.
                                        foreach (var routeModel in signalModel.AltModes)
                                        {
                                            if (routeModel.RoutingInfo.Mode.Name == signalDesign.AltMode.Name &&
                                                routeModel.RoutingInfo.Ball == signalDesign.AltMode.BallNumber)
                                            {
                                                routeModel.IsChecked = true;
                                                break;
                                            }
                                        }

                                        break;
                                    }
                                }
   
                                // Register values are applied for every saved signal, even one
                                // that matched no signal. They are looked up in the chip-wide
                                // register list rather than the signal's own.
                                if (signalDesign.Registers != null)
                                {
                                    foreach (var registerDesign in signalDesign.Registers)
                                    {
                                        var modelReg = ChipModel.Registers.Find(r => r.Name == registerDesign.Name);
                                        if (modelReg != null)
                                        {
                                            modelReg.Value = registerDesign.Value;
                                        }
                                    }
                                }
                            }

                            // Stops after the first instance whose name matched.
                            break;
                        }
                    }
                }
            }

            if (design.PowerSettings != null)
            {
                // Each of the chip's settings takes the voltage saved under its name, in place, so
                // the voltage list and its handlers stay; a name not in the file gives 0 V.
                foreach (var setting in this.PinMuxDesign.PowerSettings)
                {
                    setting.Voltage = PowerSetting.GetVoltage(design.PowerSettings, setting.Name);
                }
            }

            // Chip and Package keep the values the constructor set.
            PinMuxDesign.Board = design.Board;
            PinMuxDesign.BoardRevision = design.BoardRevision;
            PinMuxDesign.Company = design.Company;
            PinMuxDesign.Contact = design.Contact;
            PinMuxDesign.ContactEmail = design.ContactEmail;
            PinMuxDesign.Copyright = design.Copyright;
            PinMuxDesign.Description = design.Description;
            PinMuxDesign.Version = design.Version;

            this.IsLoaded = true;

            if (this.AutoUpdate)
            {
                // Conflicts first, then the document, as in the other loads.
                UpdateConflicts();
                UpdateDocument();
            }

            this.IsWorking = false;
        }

        /// <summary>
        /// Only the board, board revision and version in the document header and the power settings'
        /// voltages affect the document, so other property changes do not trigger a rebuild.
        /// </summary>
        void DesignSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsLoaded also gates the rebuild below. Voltage and header changes made during a load
            // are therefore absorbed, and the load runs a single rebuild at its end.
            if (this.AutoUpdate == false)
                return;

            bool updateDoc = false;
            switch (e.PropertyName)
            {
                case "Board":
                case "BoardRevision":
                case "Version":
                case "Voltage":
                    updateDoc = true;
                    break;

                default:
                    break;
            }

            if (updateDoc == true && this.IsLoaded && this.AutoUpdate)
            {
                this.UpdateDocument();
            }
        }
        #endregion
    }
}
