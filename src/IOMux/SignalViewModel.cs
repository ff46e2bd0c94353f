/*
 * Presents one chip-model signal as a bindable item for the WPF signal tree and the package ball
 * grid, with its alias, comment, current routing (a pad net plus an optional mux mode) and its
 * checked, selected, matched and conflicted state. The constructor builds one AltModeViewModel per
 * mode reference and checks the first. A signal with no mode references is routed straight to its
 * pad net. Checking a signal or switching its mode keeps the chip's DesignedInBalls table (ball to
 * list of modes) in step and clears BallUse when a ball entry appears or disappears. When the chip
 * is loaded with AutoUpdate on, these changes also rerun conflict detection and the document
 * update. The register list is built lazily for the current routing and discarded on every mode
 * switch. SignalViewModelComparer orders signals by alias.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Label = System.Windows.Controls.Label;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ToolTip = System.Windows.Controls.ToolTip;
using ToolTipService = System.Windows.Controls.ToolTipService;
using ToolTipEventArgs = System.Windows.Controls.ToolTipEventArgs;
using StackPanel = System.Windows.Controls.StackPanel;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;
using Grid = System.Windows.Controls.Grid;

using Signal = EVDERIA.ChipModel.Signal;
using PadNet = EVDERIA.ChipModel.PadNet;
using Instance = EVDERIA.ChipModel.Instance;
using Register = EVDERIA.ChipModel.Register;
using ReferenceT = EVDERIA.ChipModel.ReferenceT;
using PinTypes = EVDERIA.ChipModel.PinTypes;
using Value = EVDERIA.ChipModel.Value;

using System.Windows.Media.Effects;

using System.Collections;
using System.Windows.Media;
using System.Windows;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Linq;

namespace IOMux
{
    public class SignalViewModel : INotifyPropertyChanged
    {
        private InstanceViewModel _Instance;
        /// <summary>
        /// Setting the instance raises only a ToolTip notification; bindings to Instance itself are
        /// not told of the change.
        /// </summary>
        public InstanceViewModel Instance
        {
            get { return _Instance; }
            set
            {
                _Instance = value;
                OnPropertyChanged("ToolTip");
            }
        }

        /// <summary>
        /// Captures the instance name at construction, so UpdateComment can compare it with the
        /// instance's later alias to detect an instance rename.
        /// </summary>
        public string NativeInstance { get; private set; }
        public Signal Signal { get; private set; }
        public ObservableCollection<AltModeViewModel> AltModes { get; private set; }
        /// <summary>
        /// The constructor assigns this only for a signal without mode references; otherwise it is
        /// assigned through SelectAltMode.
        /// </summary>
        public RouteInfo CurrentRouting { get; private set; }

        private bool _IsExpanded;
        private bool _IsMatched;
        /// <summary>
        /// A single Label is kept and restyled on every GridLabel read, so the grid always receives
        /// the same control for this signal.
        /// </summary>
        private Label _GridLabel = new Label();
        private string _Alias = string.Empty;
        private string _Comment = string.Empty;
        private bool _IsEditing;
        /// <summary>
        /// Kept for the life of the view model; the click handler is attached once in the
        /// constructor while the items are rebuilt on each ContextMenu read.
        /// </summary>
        private ContextMenu _ContextMenu = new ContextMenu();

        public SignalViewModel(Signal signal, InstanceViewModel instance)
        {
            Signal = signal;
            Instance = instance;
            NativeInstance = instance.Name;

            if (Signal.ModeRefs.Count > 0)
            {
                ObservableCollection<AltModeViewModel> list = new ObservableCollection<AltModeViewModel>();
                foreach (ReferenceT muxRef in Signal.ModeRefs)
                {
                    PadNet.Mode mode = instance.Chip.ChipModel.GetMode(muxRef.Ref);
                    AltModeViewModel vwModel = new AltModeViewModel(mode, this);
                    list.Add(vwModel);
                }

                AltModes = list;
                // The first mode listed in the signal's ModeRefs becomes the initially checked
                // alternative.
                AltModes[0].IsChecked = true;
            }
            else
            {
                // An unmuxed signal routes directly to the pad net its PadNetRef names, with a
                // null mode.
                CurrentRouting = new RouteInfo(instance.Chip.ChipModel.GetPadNet(signal.PadNetRef), null);
            }

            // Leaves the register cache empty so the list is first built on demand, once a routing
            // exists.
            Registers = null;

            // MenuItem.ClickEvent bubbles up to the menu, so this one handler serves whichever
            // items the ContextMenu getter adds later.
            ContextMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(ContextMenu_MenuItem_ContextClick));
        }

        public override string ToString()
        {
            // Alias and routing text are joined by two spaces, e.g. "TX" and routing text "R" give
            // "TX  R".
            return string.Format("{0}  {1}", Alias, CurrentRouting.ToString());
        }

        public string Description
        {
            get
            {
                return this.ToString();
            }
        }

        public string Alias
        {
            // Falls back to the model signal name when no alias is set or it was set to empty, so
            // the alias shown is never blank unless Name is.
            get
            {
                if (string.IsNullOrEmpty(_Alias))
                    return Name;

                return _Alias;
            }
            set
            {
                _Alias = value;
                // Only ToolTip is announced; Alias, IsRenamed and Foreground bindings are not
                // notified by this setter.
                OnPropertyChanged("ToolTip");
            }
        }

        public string Name
        {
            get { return Signal.Name; }
        }

        public bool IsRenamed
        {
            // Setting an alias equal to the model name counts as not renamed, as does an empty
            // alias.
            get { return Alias != Name; }
        }

        public bool IsEditing
        {
            get { return _IsEditing; }
            set
            {
                _IsEditing = value;
                OnPropertyChanged("IsEditing");
            }
        }

        public string Comment
        {
            get { return _Comment; }
            set
            {
                _Comment = value;

                // While selected, the register panel header is rebuilt so it shows the new comment
                // immediately.
                if (IsSelected)
                    ((MainWindow)Application.Current.MainWindow).RegisterPanelLabel.Content = RegisterTabInfo;
            }
        }

        /// <summary>
        /// Keeps the user's text and regenerates the rename note. Example: NativeInstance "UART0",
        /// Instance.Alias "DEBUG", Name "TX", Comment "console" gives "console; WAS Instance:UART0
        /// Signal:TX". A second call splits that at "; WAS Instance:", keeps "console" and rebuilds
        /// the same string, so notes never stack; once both names are restored the comment returns
        /// to "console".
        /// </summary>
        public void UpdateComment()
        {
            if (string.IsNullOrEmpty(Comment))
            {
                if (NativeInstance != Instance.Alias || Name != Alias)
                    Comment = string.Format("WAS Instance:{0} Signal:{1}", NativeInstance, Name);
            }
            else
            {
                string[] commentAlias = { "; WAS Instance:" };
                // The split cuts only at the generated "; WAS Instance:" note, so comments[0] is
                // either the user's own text, whatever words it holds, or a generated note alone.
                string[] comments = Comment.Split(commentAlias, StringSplitOptions.None);

                // Scrub out any user comments/signals and keep only tool generated renaming tweaks
                if (comments[0].StartsWith("WAS Instance:"))
                {
                    // The comment held only a generated note, so it is regenerated for the current
                    // names or cleared when nothing is renamed any more.
                    if (NativeInstance != Instance.Alias || Name != Alias)
                        Comment = string.Format("WAS Instance:{0} Signal:{1}", NativeInstance, Name);
                    else
                        Comment = string.Empty;
                }
                else
                {
                    if (NativeInstance != Instance.Alias || Name != Alias)
                        Comment = string.Format("{0}; WAS Instance:{1} Signal:{2}", comments[0], NativeInstance, Name);
                    else
                        Comment = comments[0];
                }
            }
        }

        /// <summary>
        /// Pad and IsMuxed follow CurrentRouting, so their values change whenever SelectAltMode
        /// installs a new routing.
        /// </summary>
        public PadNet Pad
        {
            get { return CurrentRouting.Pad; }
        }

        public bool IsMuxed
        {
            get { return Pad.IsMuxed; }
        }

        private List<Register> _Registers;
        /// <summary>
        /// Built once per routing: an unmuxed pad contributes all its registers, a muxed pad only
        /// those whose IsAffected accepts the current ModeId. Each kept register is copied with new
        /// Register(reg), and the cache lives until SelectAltMode resets it.
        /// </summary>
        public List<Register> Registers
        {
            get
            {
                if (_Registers == null)
                {
                    _Registers = new List<Register>();

                    foreach (Register reg in Pad.Registers)
                    {
                        if (!Pad.IsMuxed || reg.IsAffected(CurrentRouting.ModeId))
                        {
                            // Registers without a MUX_MODE field are copied unchanged.
                            if (reg["MUX_MODE"] != null)
                            {
                                // Sets the MUX_MODE field on the pad's own register before it is
                                // copied, so the copy starts in this signal's mode. Matching is by
                                // substring of the mode name, and the first matching value in the
                                // list wins.
                                reg["MUX_MODE"].Value = reg["MUX_MODE"].Values.Find(v => v.Name.Contains(CurrentRouting.Mode.Name));
                            }

                            _Registers.Add(new Register(reg));
                        }
                    }

                    // Handlers are attached to the copies only, so edits through the register list
                    // mark the design dirty and refresh the instance row tooltip. A copy's fields
                    // report to the chip's register, so each field's value change repacks the copy
                    // too, and a field edit announces the copy's Value as a typed value does.
                    foreach (Register reg in _Registers)
                    {
                        reg.PropertyChanged += new PropertyChangedEventHandler(register_PropertyChanged);
                        reg.Fields.ForEach(field => field.PropertyChanged += (s, e) => reg.Value = reg.Value);
                    }

                    // Raised from inside the getter at build time, so bindings learn the list was
                    // replaced.
                    OnPropertyChanged("Registers");
                }

                return _Registers;
            }
            private set { _Registers = value; }
        }

        /// <summary>
        /// Refreshes the instance's row in the design table after a register copy changes.
        /// </summary>
        void register_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes arriving before the chip reports IsLoaded are ignored; the design table is
            // not touched and the design is not marked dirty.
            if (!Instance.Chip.IsLoaded)
                return;

            // Update tooltip since this register causes the signal to be "Conflicted"
            foreach (TableRow row in Instance.Chip.DesignTable.RowGroups[0].Rows)
            {
                InstanceViewModel vwInst = row.Tag as InstanceViewModel;
                // Rows are matched by instance alias; only the first matching row gets the
                // refreshed ConfigCode tooltip, and the design is marked dirty only when such a
                // row is found.
                if (vwInst != null && vwInst.Alias == Instance.Alias)
                {
                    row.ToolTip = Instance.ConfigCode;
                    ((MainWindow)Application.Current.MainWindow).IsDesignDirty = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Builds a new TextBlock on every read; reading Registers here may trigger the lazy
        /// register build.
        /// </summary>
        public TextBlock RegisterTabInfo
        {
            get
            {
                TextBlock desc = new TextBlock();

                if (Registers.Count < 1)
                    desc.Inlines.Add(new Run(string.Format("There are no configuration registers for the {0} padNet.\r\n\r\n", Pad.Name)));
                else
                    desc.Inlines.Add(new Run(string.Format("These are the configuration registers for currently selected padNet: {0}.\r\n\r\n", Pad.Name)));

                desc.Inlines.Add(new Run("PadNet: "));
                desc.Inlines.Add(new Bold(new Run(CurrentRouting.Ball)));
                desc.Inlines.Add(new Run("      PadNet Name: "));
                desc.Inlines.Add(new Bold(new Run(Pad.Name)));
                desc.Inlines.Add(new Run("\r\n\r\nMode: "));
                // An unmuxed routing has a null Mode, shown as "Not muxed".
                desc.Inlines.Add(new Bold(new Run(CurrentRouting.Mode == null ? "Not muxed" : CurrentRouting.Mode.Name)));
                desc.Inlines.Add(new Run("      Instance: "));
                desc.Inlines.Add(new Bold(new Run(Instance.Alias.ToUpper())));
                desc.Inlines.Add(new Run("      Signal: "));
                desc.Inlines.Add(new Bold(new Run(Name)));
                desc.Inlines.Add(new Run("      Comment: "));
                desc.Inlines.Add(new Bold(new Run(Comment)));

                if (IsMuxed)
                    desc.Inlines.Add(new Run(string.Format("\r\n\r\nNote: Please use the tree control on the left to change the MUX_MODE of the {0} register.", Registers[0].Name)));

                return desc;
            }
        }

        public bool IsEnabled
        {
            get { return IsMuxed; }
        }

        /// <summary>
        /// Signals without registers are indented further (20 against 5); reading Registers here
        /// can also trigger the lazy build.
        /// </summary>
        public Thickness Margin
        {
            get
            {
                if (Registers.Count == 0)
                    return new Thickness(20, 0, 0, 0);
                else
                    return new Thickness(5, 0, 0, 0);
            }
        }

        public Label GridLabel
        {
            get
            {
                string ball = CurrentRouting.Ball;
                string designInfo = string.Format("{0} - {1}", ball, CurrentRouting.Pad.Name);
                string toolTip = CurrentRouting.Mode == null ? string.Format("{0} - {1}", Instance.Name, Name) : string.Format("{0} - {1} ({2})", Instance.Name, Name, CurrentRouting.Mode.Name);

                // An unchecked ball has no background. A checked or indeterminate one shows
                // OrangeRed when conflicted, and LawnGreen otherwise, including when IsConflicted
                // is null.
                _GridLabel.Background = IsChecked == false ? null : IsConflicted == true ? Brushes.OrangeRed : Brushes.LawnGreen;
                
                StackPanel pnl = new StackPanel();
                pnl.Background = Brushes.Honeydew;
                pnl.Orientation = Orientation.Vertical;
                pnl.Children.Add(new TextBlock(new Run(designInfo)));
                // The tooltip reads "ball - pad", then "instance - signal (mode)", set bold when
                // checked, then the mode's own tooltip panel.
                if (IsChecked == true)
                    pnl.Children.Add(new TextBlock(new Bold(new Run(toolTip))));
                else
                    pnl.Children.Add(new TextBlock(new Run(toolTip)));
                if (ToolTip != null)
                    pnl.Children.Add(ToolTip);
                _GridLabel.ToolTip = pnl;
                    
                // 30000 ms keeps the tooltip visible for 30 seconds.
                ToolTipService.SetShowDuration(_GridLabel, 30000);

                // For packages other than Grid the label text is the ball name, centred with no
                // padding; grid packages leave the content as it is.
                if (Instance.Chip.ChipModel.Package.PinType != PinTypes.Grid)
                {
                    _GridLabel.Padding = new Thickness(0);
                    _GridLabel.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                    _GridLabel.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;

                    _GridLabel.Content = ball;
                }
                _GridLabel.BorderBrush = Brushes.Black;
                _GridLabel.BorderThickness = new Thickness(1);
                // Row and column come from the package's index of the ball, placing the label at
                // the ball's spot in the layout grid.
                _GridLabel.SetValue(Grid.RowProperty, Instance.Chip.ChipModel.Package.RowIndex(ball));
                _GridLabel.SetValue(Grid.ColumnProperty, Instance.Chip.ChipModel.Package.ColumnIndex(ball));

                return _GridLabel;
            }
        }

        private bool _IsSelected = false;
        /// <summary>
        /// Becoming selected pushes this signal's header and register list into the main window's
        /// register panel; deselecting leaves the panel showing it.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;

                    if (_IsSelected)
                    {
                        // This may not be the correct tab, but let's always show the register list
                        ((MainWindow)Application.Current.MainWindow).RegisterPanelLabel.Content = RegisterTabInfo;
                        ((MainWindow)Application.Current.MainWindow).RegisterList.ItemsSource = Registers;
                    }
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private bool? _IsChecked = false;
        /// <summary>
        /// For unmuxed signals (IsEnabled false) the stored flag is ignored: they report checked
        /// when the pad has registers and unchecked otherwise.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                if (!IsEnabled)
                    return Registers.Count == 0 ? false : true;

                return _IsChecked;
            }
            set
            {
                this.SetIsChecked(value, true);
            }
        }

        /// <summary>
        /// Unmuxed signals show the check box only when they report checked, i.e. when their pad
        /// has registers; muxed signals always show it.
        /// </summary>
        public bool IsCheckVisible
        {
            get
            {
                if (!IsEnabled)
                    return IsChecked != false;

                return true;
            }
        }

        /// <summary>
        /// When In Ball IsChecked we should also ensure that our parent Instance is checked too
        /// if we have 1 or more IsChecked=true In Balls for this signal
        /// </summary>
        public void SetIsChecked(bool? value, bool updateParent)
        {
            // Both guards return before any state changes, so an unmuxed signal never edits
            // DesignedInBalls through this method.
            if (value == _IsChecked)
                return;

            if (!IsEnabled)
                return;

            _IsChecked = value;

            // With updateParent false the instance's check state is not re-verified.
            if (updateParent)
                Instance.VerifyCheckState();

            if (AltModes != null)
            {
                foreach (AltModeViewModel mode in AltModes)
                {
                    // Alternate modes are selectable only while the signal is fully checked; false
                    // and null both disable them.
                    mode.IsEnabled = value == true;
                }
            }

            // DesignedInBalls maps each ball to the modes currently using it, and several modes
            // may share a ball. Example: checking a signal on ball "A3" creates the A3 entry if
            // absent and adds its mode. The else branch, taken for false and null alike, removes
            // the mode and drops A3 once its list is empty.
            bool ballsChanged = false;
            if (value == true)
            {
                if (!Instance.Chip.DesignedInBalls.ContainsKey(CurrentRouting.Ball))
                {
                    Instance.Chip.DesignedInBalls.Add(CurrentRouting.Ball, new List<PadNet.Mode>());
                    ballsChanged = true;
                }

                Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Add(CurrentRouting.Mode);
            }
            else
            {
                Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Remove(CurrentRouting.Mode);

                if (Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Count == 0)
                {
                    Instance.Chip.DesignedInBalls.Remove(CurrentRouting.Ball);
                    ballsChanged = true;
                }
            }

            // BallUse is cleared only when a ball key is added or dropped, not when a mode joins
            // or leaves a ball already listed.
            if (ballsChanged)
                Instance.Chip.BallUse = string.Empty;   // This will force a refresh of the counting IIO charts

            if (Instance.Chip.IsLoaded && Instance.Chip.AutoUpdate)
            {
                Instance.Chip.UpdateConflicts();
                Instance.Chip.UpdateDocument();
            }

            OnPropertyChanged("IsChecked");
        }

        /// <summary>
        /// Moves the signal from its old routing to the new one. It unchecks the mode view for the
        /// old routing and takes the old ball/mode out of DesignedInBalls if the signal is checked.
        /// It then installs the new routing, drops the register cache and adds the new ball/mode.
        /// Before the chip is initialized, only the routing and register cache change.
        /// </summary>
        public void SelectAltMode(RouteInfo routing)
        {
            // Set when a ball entry is removed or added, since either change requires the ball
            // usage to be recounted.
            bool ballsChanged = false;

            //ensure Last Selected AltMode isn't checked
            foreach (AltModeViewModel mode in AltModes)
            {
                if (mode.RoutingInfo.Equals(CurrentRouting))
                {
                    mode.IsChecked = false;

                    // Before initialization the old mode view is still unchecked, but the ball
                    // table is left alone.
                    if (!Instance.Chip.IsInitialized)
                        break;

                    if (IsChecked == true && Instance.Chip.DesignedInBalls.ContainsKey(CurrentRouting.Ball))
                    {
                        Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Remove(CurrentRouting.Mode);

                        if (Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Count == 0)
                        {
                            Instance.Chip.DesignedInBalls.Remove(CurrentRouting.Ball);
                            ballsChanged = true;
                        }
                    }
                    break;
                }
            }

            CurrentRouting = routing;
            // Forces the next Registers read to rebuild with the new mode's MUX_MODE value.
            Registers = null;

            if (Instance.Chip.IsInitialized)
            {
                if (IsChecked == true)
                {
                    if (!Instance.Chip.DesignedInBalls.ContainsKey(CurrentRouting.Ball))
                    {
                        Instance.Chip.DesignedInBalls.Add(CurrentRouting.Ball, new List<PadNet.Mode>());
                        ballsChanged = true;
                    }

                    Instance.Chip.DesignedInBalls[CurrentRouting.Ball].Add(CurrentRouting.Mode);
                }

                if (IsSelected)
                {
                    ((MainWindow)Application.Current.MainWindow).RegisterPanelLabel.Content = RegisterTabInfo;
                    ((MainWindow)Application.Current.MainWindow).RegisterList.ItemsSource = Registers;
                }

                // Unlike SetIsChecked, conflicts are recomputed here only while the signal is
                // checked.
                if (Instance.Chip.IsLoaded && IsChecked == true && Instance.Chip.AutoUpdate)
                {
                    Instance.Chip.UpdateConflicts();
                    Instance.Chip.UpdateDocument();
                }
            }

            if (ballsChanged)
                Instance.Chip.BallUse = string.Empty;   // This will force a refresh of the counting IIO charts

            OnPropertyChanged("CurrentRouting");
        }

        /// <summary>
        /// Expanding a signal also expands its parent instance, even when the signal was already
        /// expanded.
        /// </summary>
        public bool IsExpanded
        {
            get { return _IsExpanded; }
            set
            {
                if (value != _IsExpanded)
                {
                    _IsExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                if (_IsExpanded && Instance != null)
                    Instance.IsExpanded = true;

            }
        }

        private bool? _IsConflicted = false;
        /// <summary>
        /// Three states: true is a conflict (orange), null is shown yellow, false is clear. A
        /// change is copied to the instance, and ToolTip is raised on every set, even an unchanged
        /// one.
        /// </summary>
        public bool? IsConflicted
        {
            get { return _IsConflicted; }
            set
            {
                if (value != _IsConflicted)
                {
                    _IsConflicted = value;
                    Instance.IsConflicted = value;
                    OnPropertyChanged("Background");
                }

                OnPropertyChanged("ToolTip");
            }
        }

        /// <summary>
        /// A match expands the signal. Losing the match collapses the signal only when it is
        /// unchecked, and its instance only when the instance is unchecked.
        /// </summary>
        public bool IsMatched
        {
            get { return _IsMatched; }
            set
            {
                if (value != _IsMatched)
                {
                    _IsMatched = value;

                    if (_IsMatched)
                    {
                        this.IsExpanded = true;
                    }
                    else
                    {
                        if (IsChecked == false)
                            IsExpanded = false;
                        if (Instance.IsChecked == false)
                            Instance.IsExpanded = false;
                    }

                    OnPropertyChanged("Background");
                }
            }
        }

        public StackPanel ToolTip
        {
            get
            {
                if (Pad.IsMuxed)
                {
                    // Uses the tooltip of the mode view whose RoutingInfo equals CurrentRouting by
                    // ==; Single throws unless exactly one mode matches.
                    return AltModes.Single(m => m.RoutingInfo == CurrentRouting).ToolTip;
                }

                // Unmuxed pads get a fresh panel on each read.
                return new StackPanel()
                {
                    Background = Brushes.Honeydew,
                    Orientation = Orientation.Vertical,
                    Children = { new TextBlock(new Run("Not muxed")) }
                };
            }
        }

        public Brush Background
        {
            get
            {
                // Precedence: a match (light green) outranks a conflict (orange), which outranks
                // the null conflict state (yellow).
                if (IsMatched)
                    return Brushes.LightGreen;
                else if (IsConflicted == true)
                    return Brushes.Orange;
                else if (IsConflicted == null)
                    return Brushes.Yellow;

                return null;
            }
        }

        public Brush Foreground
        {
            get
            {
                // The brush comes from a main-window resource under this exact key.
                if (IsRenamed)
                    return (Brush)Application.Current.MainWindow.FindResource("RenamedText_Foregoround");

                return Brushes.Black;
            }
        }

        /// <summary>
        /// Rebuilds a single Rename item on each read, enabled only for muxed signals.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                _ContextMenu.Items.Clear();

                MenuItem ctx = new MenuItem();
                ctx.Header = "Rename";
                ctx.IsEnabled = IsEnabled;
                _ContextMenu.Items.Add(ctx);

                return _ContextMenu;
            }
        }

        /// <summary>
        /// The target signal is taken from the menu's DataContext rather than from this object, and
        /// the item is chosen by its header text.
        /// </summary>
        private void ContextMenu_MenuItem_ContextClick(Object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            SignalViewModel vwModel = cm.DataContext as SignalViewModel;

            switch (((MenuItem)e.OriginalSource).Header as string)
            {
                case "Rename":
                    vwModel.IsEditing = true;
                    break;

                default:
                    break;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(String prop)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }
    }

    /// <summary>
    /// A singleton comparer with a private constructor, reached through Default.
    /// </summary>
    public sealed class SignalViewModelComparer : IComparer<SignalViewModel>
    {
        private static readonly IComparer<SignalViewModel> _default = new SignalViewModelComparer();

        private SignalViewModelComparer()
        {
        }

        public static IComparer<SignalViewModel> Default
        {
            get { return _default; }
        }

        public int Compare(SignalViewModel signal1, SignalViewModel signal2)
        {
            // Compares aliases, so renamed signals sort by their new name and others by the model
            // signal name.
            return Utils.StringLogicalComparer.Default.Compare(signal1.Alias, signal2.Alias);
        }
    }
}
