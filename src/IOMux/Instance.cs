/*
 * A WPF tree node for one chip-model instance in the signal treeview. It wraps the instance and
 * builds child SignalViewModels from its Customer-audience signals, then derives from them the
 * check state, the ticked count, power warnings, colours and a context menu for binding. Check
 * state moves both ways. Setting IsChecked pushes the value down to each signal, and
 * VerifyCheckState pulls a combined state up from the signals without pushing back. During a push,
 * Chip.IsLoaded is lowered and then restored, and afterwards the chip refreshes conflicts and its
 * document when it is loaded and auto-updating. The comparer sorts instances by their displayed
 * Alias.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;

namespace IOMux
{
    /// <summary>
    /// Compares by Alias, not Name, using Utils.StringLogicalComparer.Default, so a renamed
    /// instance sorts under its new name.
    /// </summary>
    public sealed class InstanceViewModelComparer : IComparer<InstanceViewModel>
    {
        /// <summary>
        /// The constructor is private, so this shared comparer is reachable only through Default.
        /// </summary>
        private static readonly IComparer<InstanceViewModel> _default = new InstanceViewModelComparer();

        private InstanceViewModelComparer() { }
        public static IComparer<InstanceViewModel> Default
        {
            get { return _default; }
        }

        public int Compare(InstanceViewModel instance1, InstanceViewModel instance2)
        {
            return Utils.StringLogicalComparer.Default.Compare(instance1.Alias, instance2.Alias);
        }
    }


    /// <summary>
    /// Instance node for the treeview of signals.
    /// </summary>
    public class InstanceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Signals must be filled before VerifyCheckState runs, because that call reads them. If
        /// the derived state is not false, SetIsChecked reads Chip.IsLoaded, so chip must not be
        /// null here.
        /// </summary>
        public InstanceViewModel(EVDERIA.ChipModel.Instance instance, ChipViewModel chip)
        {
            Chip = chip;
            Instance = instance;
            ObservableCollection<SignalViewModel> signals = new ObservableCollection<SignalViewModel>();
            foreach (EVDERIA.ChipModel.Signal signal in Instance.Signals)
            {
                // Only Customer-audience signals become child nodes, so Signals.Count and the
                // check state count only these.
                if (signal.Audience == EVDERIA.ChipModel.Audience.Customer)           // Excluding hardware-side signals 
                {
                    signals.Add(new SignalViewModel(signal, this));
                }
            }
            Signals = signals;
            // Sets the initial check state from the signals without pushing it back to them. With
            // no signals the state stays false.
            VerifyCheckState();

            // The handler is attached once to the backing menu. The ContextMenu getter only
            // rebuilds that same menu's items, so the handler survives every rebuild.
            ContextMenu.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(MenuItem_ContextClick));
        }

        public override string ToString()
        {
            return Alias;
        }

        public EVDERIA.ChipModel.Instance Instance { get; private set; }
        public ChipViewModel Chip { get; private set; }

        [XmlElement(ElementName = "Signal")]
        public ObservableCollection<SignalViewModel> Signals { get; set; }
        /// <summary>
        /// An empty or null stored alias falls back to Name. Setting the alias to the Name stores
        /// null. For example, on "UART0", setting "Debug" makes IsRenamed true, and setting "UART0"
        /// again clears it.
        /// </summary>
        public string Alias
        {
            get
            {
                if (string.IsNullOrEmpty(_Alias) == true)
                {
                    return Name;
                }
                return _Alias;
            }
            set 
            {
                if (value == this.Name)
                {
                    _Alias = null;
                }
                else
                {
                    _Alias = value;
                }

            }
        }

        public string Name
        {
            get
            {
                return Instance.Name;
            }
        }

        /// <summary>
        /// True only while a stored alias differs from the instance name. Foreground uses it.
        /// </summary>
        public bool IsRenamed
        {
            get
            {
                return Alias != Name;
            }
        }

        public bool IsEditing
        {
            get
            {
                return _IsEditing;
            }
            set
            {
                _IsEditing = value;
                OnPropertyChanged("IsEditing");
            }
        }

        /// <summary>
        /// Composed anew on every read by the chip's code generator in the chip's current code
        /// style.
        /// </summary>
        public string ConfigCode
        {
            get
            {
                return Chip.CodeGenerator.Compose(this, Chip.CodeStyle);
            }
        }

        /// <summary>
        /// True if at least one signal is enabled, and false for an instance with no signals. The
        /// Rename menu item uses this.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                foreach (SignalViewModel s in Signals)
                {
                    if (s.IsEnabled) return true;
                }
                return false;
            }
        }

        #region treeview and context menus
        /// <summary>
        /// Counts only signals ticked true, not indeterminate ones. With 2 of 5 ticked the text is
        /// "(2 of 5)". It is empty while the instance itself is unticked.
        /// </summary>
        public string SignalCount
        {
            get
            {
                int i = Signals.Where(s => s.IsChecked == true).ToList().Count;
                if (IsChecked != false)
                {
                    return string.Format("({0} of {1})", i, Signals.Count);
                }
                else
                {
                    return string.Empty; 
                }
            }
        }

        /// <summary>
        /// Reads CurrentRouting.Pad of every ticked signal, so a ticked signal needs a routing with
        /// a pad. Groups keep the order in which they first appear in Signals. A zero voltage on
        /// the first group asks for a power level. Otherwise, if any group's voltage differs from
        /// the first, all groups are listed. For example, A at 3.3 and B at 1.8 give "Check power
        /// settings for A, B".
        /// </summary>
        public string PowerStatus
        {
            get
            {
                string status = string.Empty;
                // The power groups of the pads that the ticked signals are routed to, each once.
                _PowerGroups = Signals.Where(s => s.IsChecked == true && s.CurrentRouting.Pad.PowerGroup != null)
                    .Select(s => s.CurrentRouting.Pad.PowerGroup.Name).Distinct().ToList();
                if (_PowerGroups.Count != 0)
                {
                    double firstVdd = PowerSetting.GetVoltage(Chip.PinMuxDesign.PowerSettings, _PowerGroups[0]);
                    if (firstVdd == 0)
                    {
                        status = string.Format("Set power level for {0}", _PowerGroups[0]);
                    }
                    else if (_PowerGroups.Count > 1)
                    {
                        foreach (string power in _PowerGroups)
                        {
                            if (PowerSetting.GetVoltage(Chip.PinMuxDesign.PowerSettings, power) != firstVdd)
                            {
                                string BadGroup = _PowerGroups[0];
                                for (int i = 1; i < _PowerGroups.Count; i++)
                                {
                                    BadGroup += string.Format(", {0}", _PowerGroups[i]);
                                }
                                status = string.Format("Check power settings for {0}", BadGroup);
                            }
                        }
                    }
                }
                return status;
            }
        }

        private bool? _IsChecked = false;
        public bool? IsChecked
        {
            get
            {
                return _IsChecked;
            }
            set
            {
                SetIsChecked(value, true);
            }
        }

        /// <summary>
        /// updateChildren is true for user changes and false for states derived from the signals.
        /// </summary>
        void SetIsChecked(bool? value, bool updateChildren)
        {
            // An unchanged value raises no notifications and triggers no chip update.
            if (value == this._IsChecked) return;

            // A user click (updateChildren) leaving the indeterminate state lands on true, whatever
            // value was passed, so it checks every signal rather than clearing them; a state
            // derived from the signals takes their value.
            this._IsChecked = (this._IsChecked == null && updateChildren) ? true : value;

            // IsLoaded is held false while the signals change and is restored afterwards. Code
            // that checks IsLoaded therefore sees false during the loop.
            bool flushOldLoadedStatus = Chip.IsLoaded;

            if (updateChildren && this._IsChecked.HasValue)
            {
                Chip.IsLoaded = false;
                foreach (SignalViewModel signal in Signals)
                {
                    // Passes false so the signals do not call back up into this instance while
                    // they are being set.
                    signal.SetIsChecked(_IsChecked, false);
                }

                // If some signal is still ticked or indeterminate after an untick, the instance
                // shows the indeterminate state rather than false.
                if (this._IsChecked == false)
                {
                    foreach (SignalViewModel s in Signals)
                    {
                        if (s.IsChecked == true || s.IsChecked == null)
                        {
                            _IsChecked = null;
                            break;
                        }
                    }
                }
                Chip.IsLoaded = flushOldLoadedStatus;

                // Conflicts and the document are refreshed once per user change, and only when the
                // chip was loaded and auto-update is on.
                if (Chip.IsLoaded && Chip.AutoUpdate)
                {
                    Chip.UpdateConflicts();
                    Chip.UpdateDocument();
                }
            }

            // Raised for both user changes and derived changes, so the checkbox and the count text
            // stay current.
            this.OnPropertyChanged("IsChecked");
            this.OnPropertyChanged("SignalCount");
        }

        /// <summary>
        /// The first signal's state is the candidate, and any signal that differs makes the result
        /// null. For example, [true, true, false] gives null and an empty list gives false. The new
        /// ContextMenu notification makes bindings fetch a rebuilt menu.
        /// </summary>
        public bool? VerifyCheckState()
        {
            bool? state = false;
            for (int i = 0; i < Signals.Count; i++)
            {
                var current = Signals[i].IsChecked;
                if (i == 0)
                    state = current;
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            SetIsChecked(state, false);
            this.OnPropertyChanged("SignalCount");
            this.OnPropertyChanged("ContextMenu");
            return state;
        }

        private bool _IsSelected;
        /// <summary>
        /// On a change, resets the main window's register panel text and clears its register list.
        /// This requires Application.Current.MainWindow to be a MainWindow.
        /// </summary>
        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    MainWindow m = (MainWindow)(Application.Current.MainWindow);
                    m.RegisterPanelLabel.Content = "Select Signal/Signal in the tree view on the left to access relevant registers.";
                    m.RegisterList.ItemsSource = null;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private bool _IsExpanded;
        /// <summary>
        /// Expanding also expands the parent chip, even when this node was already expanded.
        /// Collapsing leaves the chip as it is.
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

                if (_IsExpanded == true)
                {
                    // Expanding InstanceViewModel will cause ChipViewModel to expand as well.
                    Chip.IsExpanded = true;
                }
            }
        }

        private bool? _IsConflicted = false;
        /// <summary>
        /// The assigned value is ignored. The flag is recomputed as true if any signal is
        /// conflicted and false otherwise. A node that becomes conflicted expands itself, and only
        /// Background is notified.
        /// </summary>
        public bool? IsConflicted
        {
            get
            {
                return _IsConflicted;
            }
            set
            {
                bool? b = false;
                foreach (SignalViewModel s in Signals)
                {
                    if (s.IsConflicted == true)
                    {
                        b = true;
                        break;
                    }
                }

                if (b != IsConflicted)
                {
                    this._IsConflicted = b;
                    if (_IsConflicted == true)
                    {
                        this.IsExpanded = true;
                    }
                    OnPropertyChanged("Background");
                }
            }
        }
        private bool _IsMatched = false;
        /// <summary>
        /// When true, this takes precedence over the conflict colours in Background.
        /// </summary>
        public bool IsMatched
        {
            get { return _IsMatched; }
            set
            {
                if (value != _IsMatched)
                {
                    _IsMatched = value;
                    OnPropertyChanged("Background");
                }
            }
        }

        /// <summary>
        /// Matched gives LightGreen. Otherwise conflicted gives Orange, an indeterminate conflict
        /// gives Yellow, and the default is no brush.
        /// </summary>
        public Brush Background
        {
            get
            {
                if (!IsMatched)
                {
                    if (IsConflicted == true)
                    {
                        return Brushes.Orange;
                    }
                    else
                    {
                        return IsConflicted == null ? Brushes.Yellow : null;
                    }
                }
                else
                {
                    return Brushes.LightGreen;
                }
            }
        }

        /// <summary>
        /// FindResource throws if the main window cannot resolve the resource key.
        /// </summary>
        public Brush Foreground
        {
            get
            {
                if (IsRenamed)
                {
                    return (System.Windows.Media.Brush)Application.Current.MainWindow.FindResource("RenamedText_Foregoround");
                }
                else
                {
                    return Brushes.Black;
                }
            }
        }

        private ContextMenu _ContextMenu = new ContextMenu();
        /// <summary>
        /// Items are cleared and rebuilt on every read. Delete is offered only for an empty
        /// instance still named "NewModule", the name "New" gives it. The plain "New" string gets a
        /// generated MenuItem container whose Header is that string, which is what the click
        /// handler reads.
        /// </summary>
        public ContextMenu ContextMenu
        {
            get
            {
                _ContextMenu.Items.Clear();
                MenuItem rename = new MenuItem();
                rename.Header = "Rename";
                rename.IsEnabled = this.IsEnabled;
                _ContextMenu.Items.Add(rename);
                MenuItem delete = new MenuItem();
                delete.Header = "Delete";
                delete.IsEnabled = Signals.Count == 0 && this.Name == "NewModule";
                _ContextMenu.Items.Add(delete);
                _ContextMenu.Items.Add(new Separator());
                _ContextMenu.Items.Add("New");
                return _ContextMenu;
            }
        }

        /// <summary>
        /// sender is the context menu that the handler was attached to, and its DataContext is the
        /// node that was clicked. "New" adds a sibling to the same chip and opens it for renaming.
        /// Every handled click marks the design dirty.
        /// </summary>
        private void MenuItem_ContextClick(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = sender as ContextMenu;
            InstanceViewModel view = menu.DataContext as InstanceViewModel;
            switch ((string)((MenuItem)e.OriginalSource).Header)
            {
                case "New":
                    InstanceViewModel vm = new InstanceViewModel(new EVDERIA.ChipModel.Instance("NewModule"), view.Chip);
                    view.Chip.Instances.Add(vm);
                    vm.IsSelected = true;
                    vm.IsEditing = true;
                    break;
                case "Rename":
                     view.IsEditing = true;
                    break;
                case "Delete":
                    view.Chip.Instances.Remove(view);
                    break;
            }
            ((MainWindow)(Application.Current.MainWindow)).IsDesignDirty = true;
        }
        #endregion

        #region Private members
       
        private bool _IsEditing = false;
        private string _Alias = String.Empty;
        /// <summary>
        /// Rebuilt on every PowerStatus read.
        /// </summary>
        private List<string> _PowerGroups = new List<string>();
        #endregion

        #region Notify property changed

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }

}
