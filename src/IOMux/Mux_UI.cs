using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using static EVDERIA.ChipModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace IOMux
{
    public class AltModeViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private bool? _IsChecked = false;
        private bool _IsEnabled = false;
        /// <summary>
        /// Tri-state flag: true paints the row orange, null paints it yellow and false leaves no
        /// background, unless IsMatched overrides all three with green.
        /// </summary>
        private bool? _IsConflicted = false;
        private bool _IsMatched = false;

        /// <summary>
        /// Finds the pad net that owns the mode through the chip model, by the mode's Id, and pairs
        /// the two in a RouteInfo that the tooltip, the comparer and the match logic all read
        /// later.
        /// </summary>
        public AltModeViewModel(PadNet.Mode altMode, SignalViewModel signal)
        {
            PadNet pn = signal.Instance.Chip.ChipModel.GetPadNetFromMode(altMode.Id);
            this.RoutingInfo = new RouteInfo(pn, altMode);

            this.Signal = signal;
            // The signal's change event is hooked here only when the signal's AltModes list is
            // still null at construction time; a change of the signal refreshes InUse.
            if (this.Signal.AltModes == null)
            {
                Signal.PropertyChanged += (sender, e) => this.OnPropertyChanged("InUse");
            }
        }

        public override string ToString()
        {
            return RoutingInfo.ToString();
        }

        public RouteInfo RoutingInfo { get; private set; }

        public SignalViewModel Signal { get; private set; }

        public string Description
        {
            get
            {
                return ToString();
            }
        }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Reading always gives false, so the tree never shows a mode row as selected. Selecting a
        /// mode row forwards the selection to its parent signal instead.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return false;
            }
            set
            {
                this.Signal.IsSelected = value;
            }
        }

        public bool? IsChecked
        {
            get
            {
                return this._IsChecked;
            }
            set
            {
                if (value == this._IsChecked)
                {
                    return;
                }

                // The field is stored before the signal is told. Raising InUse as well as
                // IsChecked lets bindings on either refresh.
                this._IsChecked = value;
                if (_IsChecked == true)
                {
                    // Only a transition to true reaches the signal, which then adopts this
                    // routing. Unchecking, or going to null, changes this row alone.
                    this.Signal.SelectAltMode(this.RoutingInfo);
                }
                this.OnPropertyChanged("InUse");
                this.OnPropertyChanged("IsChecked");
            }
        }

        /// <summary>
        /// True only when both the parent signal and this mode are checked, that is, when the pad
        /// is actually driven by this mode.
        /// </summary>
        public bool InUse
        {
            get
            {
                if (Signal.IsChecked == true && this.IsChecked == true)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Changing the value raises InUse too, so any trigger bound to InUse is re-evaluated
        /// whenever enablement flips.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return this._IsEnabled;
            }
            set
            {
                if (value != this._IsEnabled)
                {
                    this._IsEnabled = value;
                    this.OnPropertyChanged("InUse");
                    this.OnPropertyChanged("IsEnabled");
                }
            }
        }

        public bool? IsConflicted
        {
            get
            {
                return this._IsConflicted;
            }
            set
            {
                if (value != this._IsConflicted)
                {
                    this._IsConflicted = value;
                    this.OnPropertyChanged("Background");
                }
                // Always update ToolTip due to the way the multiowner is handled.
                // Since IsConflicted is in a trigger, the background won't change based on the enter/leave.
                // So Background could have been unchanged while ToolTip did actually.
                this.OnPropertyChanged("ToolTip");
            }
        }

        public bool IsMatched
        {
            get
            {
                return this._IsMatched;
            }
            set
            {
                if (value != this._IsMatched)
                {
                    this._IsMatched = value;
                    // Expansion is only touched for modes other than the signal's current routing,
                    // compared with != on RouteInfo. The current routing's own row never collapses
                    // its parents.
                    if (this.RoutingInfo != this.Signal.CurrentRouting)
                    {
                        if (this._IsMatched)
                        {
                            // A new match expands the signal so the highlighted mode becomes
                            // visible in the tree.
                            this.Signal.IsExpanded = true;
                        }
                        else
                        {
                            // On losing a match, the signal and its instance collapse again only
                            // if the user has not checked them, so that explicit choices stay
                            // open.
                            if (this.Signal.IsChecked == false)
                            {
                                this.Signal.IsExpanded = false;
                            }

                            if (this.Signal.Instance.IsChecked == false)
                            {
                                this.Signal.Instance.IsExpanded = false;
                            }
                        }
                    }
                    // Background depends on IsMatched first, so it is raised on every change of
                    // this flag.
                    this.OnPropertyChanged("Background");
                }
            }
        }

        /// <summary>
        /// Builds a new panel on every read, listing every other customer mode on the same pad as
        /// "Instance - Signal (Mode)". The mode this row represents is skipped by name.
        /// </summary>
        public StackPanel ToolTip
        {
            get
            {
                StackPanel sPanel = new StackPanel();
                sPanel.Background = Brushes.Honeydew;
                sPanel.Orientation = Orientation.Vertical;
                TextBlock tbTooltip;

                SignalViewModel ownerSignal;
                foreach (PadNet.Mode mode in this.RoutingInfo.Pad.CustomerModes)
                {
                    if (mode.Name == this.RoutingInfo.Mode.Name)
                    {
                        continue;
                    }

                    tbTooltip = new TextBlock();
                    // Searches every signal of every instance on the chip for the one whose Name
                    // equals the mode's SignalRef. Single throws if no signal matches or if more
                    // than one does.
                    ownerSignal = this.Signal.Instance.Chip.Instances.SelectMany(i => i.Signals).Single(s => s.Name == mode.SignalRef);
                    tbTooltip.Text = string.Format("{0} - {1} ({2})", ownerSignal.Instance.Name, ownerSignal.Name, mode.Name);
                    // Bold marks an owner that is checked and whose current routing uses the same
                    // ball as this row, which is the signal that this mode would conflict with.
                    if (ownerSignal.IsChecked == true && (ownerSignal.CurrentRouting.Ball == this.RoutingInfo.Ball))
                    {
                        tbTooltip.FontWeight = FontWeights.Bold;
                    }
                    sPanel.Children.Add(tbTooltip);
                }

                return sPanel;
            }
        }

        /// <summary>
        /// Priority order: matched gives LightGreen, conflicted (true) gives Orange, undetermined
        /// (null) gives Yellow, and otherwise null, so the template's default shows through.
        /// </summary>
        public Brush Background
        {
            get
            {
                if (this.IsMatched)
                {
                    return Brushes.LightGreen;
                }
                else if (this.IsConflicted == true)
                {
                    return Brushes.Orange;
                }
                else
                {
                    if (this.IsConflicted == null)
                    {
                        return Brushes.Yellow;
                    }
                    return null;
                }
            }
        }

        public ContextMenu ContextMenu { get; set; }

        private void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
            }
        }
        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion
    }

    /// <summary>
    /// Stateless comparer exposed as a single shared instance through Default, with a private
    /// constructor so no other copies are made.
    /// </summary>
    public sealed class AltModeViewModelComparer : IComparer<AltModeViewModel>
    {
        private AltModeViewModelComparer()
        {
        }

        public static IComparer<AltModeViewModel> Default
        {
            get
            {
                return _default;
            }
        }

        /// <summary>
        /// Orders rows only by their mode names, using Utils.StringLogicalComparer.Default. Pad,
        /// ball and signal play no part.
        /// </summary>
        public int Compare(AltModeViewModel altmode1, AltModeViewModel altmode2)
        {
            return Utils.StringLogicalComparer.Default.Compare(altmode1.RoutingInfo.Mode.Name, altmode2.RoutingInfo.Mode.Name);
        }

        static readonly IComparer<AltModeViewModel> _default = new AltModeViewModelComparer();
    }

    /// <summary>
    /// Pairs a chip Register with the alternate-mode rows it controls, for the register tree and
    /// list views.
    /// </summary>
    public class RegisterViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public RegisterViewModel(Register register, List<AltModeViewModel> altModes)
        {
            this.Register = register;
            // The given list is copied into a new ObservableCollection, so later additions to the
            // caller's list are not seen here.
            this.AltModes = new ObservableCollection<AltModeViewModel>(altModes);
        }

        public override string ToString()
        {
            return this.Register.Name;
        }

        public Register Register { get; private set; }

        public ObservableCollection<AltModeViewModel> AltModes { get; private set; }

        /// <summary>
        /// Plain auto-properties: setting IsExpanded or IsSelected raises no change notification.
        /// </summary>
        public bool IsExpanded { get; set; }

        public bool IsSelected { get; set; }

        private void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
            }
        }
        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
namespace IOMux
{
    /// <summary>
    /// Interaction logic for DataChooserDialog.xaml
    /// </summary>
    public partial class DataChooserDialog : System.Windows.Window
    {
        /// <summary>
        /// Register variant: the text reads "Register &lt;bold name&gt; was not found in the
        /// &lt;chip&gt; chip database" and the list shows every given register. Result is never
        /// assigned here, so it stays at its default until OK is pressed.
        /// </summary>
        public DataChooserDialog(Window parent, string designRegisterName, string chipName, List<Register> registers)
        {
            this.InitializeComponent();

            // Converts the system warning icon handle into a WPF BitmapSource so that it can serve
            // as the window icon.
            this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Warning.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()); 

            // The window shall always stay on top of its owner and be center on its owner
            this.Owner = parent;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            Description.Inlines.Add(new Run("Register "));
            Description.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(designRegisterName)));
            Description.Inlines.Add(new Run(string.Format(" was not found in the {0} chip database.\n\nPlease choose from the list below.", chipName)));
            Choices.ItemsSource = registers;
            FilterCheckBox.Content = "Filter registers";
            // The Checked handler is wired in XAML, so this line already runs
            // FilterCheckBox_Checked, while StringToFind is still null. That first pass filters
            // nothing, and the FilterList call below then applies the design name.
            FilterCheckBox.IsChecked = true;
            // StringToFind keeps the full design name for when the box is re-checked. FilterString
            // is the working copy that FilterList shortens.
            StringToFind = FilterString = designRegisterName;
            FilterList();
        }

        /// <summary>
        /// Power-setting variant of the constructor above. Its flow is the same, but Result starts
        /// as Cancel, so closing the window without OK reports Cancel.
        /// </summary>
        public DataChooserDialog(Window parent, string designPowerSetting, string chipName, List<PowerSetting> powerSettings)
        {
            this.InitializeComponent();

            this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Warning.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()); // The window shall always stay on top of its owner and be center on its owner
            this.Owner = parent;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            Result = MessageBoxResult.Cancel;

            Description.Inlines.Add(new Run("Power Setting "));
            Description.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(designPowerSetting)));
            Description.Inlines.Add(new Run(string.Format(" was not found in the {0} chip database.\n\nPlease choose from the list below.", chipName)));
            Choices.ItemsSource = powerSettings;
            FilterCheckBox.Content = "Filter power groups";
            FilterCheckBox.IsChecked = true;
            StringToFind = FilterString = designPowerSetting;
            FilterList();
        }

        /// <summary>
        /// OK sets this to MessageBoxResult.OK. Callers read it after the window closes, and it is
        /// their only signal that a choice was made; the chosen item is Choices.SelectedItem.
        /// </summary>
        public MessageBoxResult Result
        {
            get;
            set;
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }

        string FilterString;
        string StringToFind;
        /// <summary>
        /// Applies the filter, then drops the last character of FilterString until the view has at
        /// least one item or the string is empty. Example: for "GPIO_CTRL9" with only "GPIO_CTRL1"
        /// present, "GPIO_CTRL9" matches nothing, and the trimmed "GPIO_CTRL" matches.
        /// </summary>
        public void FilterList()
        {
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.Choices.Items);
            view.Filter = ListFilter;

            // Assigning Filter makes the CollectionView re-evaluate every item, so each pass of
            // the loop sees fresh results. When the string reaches empty, ListFilter lets
            // everything through, which ends the loop.
            while (view.IsEmpty && !string.IsNullOrEmpty(FilterString))
            {
                FilterString = FilterString.Substring(0, FilterString.Length - 1);
                view.Filter = ListFilter;
            }

            // Items.Count reflects the filtered view, so the first surviving match is preselected
            // for the default OK button.
            if (Choices.Items.Count > 0)
            {
                Choices.SelectedIndex = 0;
            }

            Choices.Focus();

            //If only one item matched the filter, be done with it now.
            if (Choices.Items.Count == 1)
            {
                // A single surviving match is accepted at once: Result becomes OK and the window
                // closes without the user having to pick.
                OK_Button_Click(null, null);
            }

        }

        /// <summary>
        /// An empty or null filter lets every item through. Otherwise a Register or PowerSetting
        /// passes when its Name contains FilterString, and the match is ordinal and case-sensitive.
        /// Items of any other type are rejected.
        /// </summary>
        bool ListFilter(object item)
        {
            if (string.IsNullOrEmpty(FilterString)) return true;

            if (item is Register)
            {
                return (item as Register).Name.Contains(FilterString);
            }

            if (item is PowerSetting)
            {
                return ((item as PowerSetting).Name.Contains(FilterString));
            }
            return false;
        }

        private void FilterCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Restores the full design name before filtering, so the trimming in FilterList starts
            // again from the original text.
            FilterString = StringToFind;
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.Choices.Items);
            view.Filter = ListFilter;
            FilterList();
        }

        private void FilterCheckBox_UnChecked(object sender, RoutedEventArgs e)
        {
            // An empty filter lets every item through, so FilterList shows the whole list and
            // trims nothing.
            FilterString = string.Empty;
            CollectionView view = (CollectionView)CollectionViewSource.GetDefaultView(this.Choices.Items);
            view.Filter = ListFilter;
            FilterList();
        }
    }
}
namespace Utils
{
    /// <summary>
    /// Generic helpers over an enum type. C# here cannot constrain a type parameter to Enum, so
    /// each entry point repeats the IsEnum check at run time and throws ArgumentException for other
    /// structs.
    /// </summary>
    public static class EnumHelper<EnumType> where EnumType : struct, System.IComparable, System.IConvertible, System.IFormattable
    {
        public static EnumType Parse(string value)
        {
            // Can't constrain EnumType to an enum so this runtime is necessary
            if (!typeof(EnumType).IsEnum)
            {
                throw new ArgumentException(string.Format("{0} is not an Enum.", typeof(EnumType).Name));
            }

            // Enum.Parse accepts member names and numeric text alike, is case-sensitive, and
            // throws for unknown names.
            return (EnumType)Enum.Parse(typeof(EnumType), value);
        }

        // Convenience methods ...
        public static EnumType[] GetValuesInArray()
        {
            return GetValuesInEnumeration().ToArray();
        }

        public static IList<EnumType> GetValuesInList()
        {
            return GetValuesInEnumeration().ToList();
        }

        public static IEnumerable<EnumType> GetValuesInEnumeration()
        {
            // Can't constrain EnumType to an enum so this runtime is necessary
            if (!typeof(EnumType).IsEnum)
            {
                throw new ArgumentException(string.Format("{0} is not an Enum.", typeof(EnumType).Name));
            }

            // Values come back in Enum.GetValues order. Members that share one numeric value
            // appear once for each name.
            return System.Enum.GetValues(typeof(EnumType)).Cast<EnumType>();
        }

        public static List<string> GetItemDescriptionsInEnum()
        {
            // Can't constrain EnumType to an enum so this runtime is necessary
            if (!typeof(EnumType).IsEnum)
            {
                throw new ArgumentException(string.Format("{0} is not an Enum.", typeof(EnumType).Name));
            }

            Array enumValues = Enum.GetValues(typeof(EnumType));

            List<string> descriptions = new List<string>(enumValues.Length);
            foreach (var enumValue in enumValues)
            {
                Enum currentEnumValue = (Enum)enumValue;
                // GetDescription is an extension defined elsewhere in Utils. Members whose
                // description comes back null or empty are left out, so the list can be shorter
                // than the enum.
                string description = currentEnumValue.GetDescription();

                if (!String.IsNullOrEmpty(description))
                {
                    descriptions.Add(description);
                }
            }

            return descriptions;
        }


        /// <summary>
        /// Returns false with default(EnumType) for null, out-of-range or unparsable input. It
        /// throws ArgumentException when EnumType is not an enum, when value's type is not a
        /// primitive, a decimal, an enum or a string, and when any other exception occurs inside
        /// the conversion.
        /// </summary>
        public static bool SafeConvertToEnum(object value, out EnumType retv)
        {
            Type enumType = typeof(EnumType);
            // Can't constrain EnumType to an enum so this runtime is necessary
            if (!enumType.IsEnum)
            {
                throw new ArgumentException(string.Format("{0} is not an Enum.", enumType.Name));
            }

            if (value == null)
            {
                retv = default(EnumType);
                return false;
            }

            Type valueType = value.GetType();

            bool isString = valueType == typeof(String);
            // Primitive covers the integer types, bool, char, float and double, so for example a
            // double 2.5 passes this check but later fails to parse and returns false.
            bool canConvert = valueType.IsPrimitive || (typeof(decimal) == valueType) || valueType.IsEnum;

            if (!canConvert && !isString)
            {
                throw new ArgumentException(string.Format("{0} can not be converted to an enum", valueType.Name));
            }

            try
            {
                // Is value the same type as the underlying enum
                if (valueType == Enum.GetUnderlyingType(enumType))
                {
                    retv = (EnumType)value;
                }
                else
                {
                    // If necessary, widen the value to fit the underlying enum type
                    if (isString)
                    {
                        // Strings go through Enum.Parse, so both a name such as "Fast" and numeric
                        // text such as "3" are accepted.
                        retv = (EnumType)Enum.Parse(typeof(EnumType), (String)value);
                    }
                    else if (valueType.IsEnum)
                    {
                        Enum enumValue = (Enum)value;
                        Object defaultValue = Activator.CreateInstance(valueType);

                        // A value from another enum is widened by sign: members at or above that
                        // enum's zero value become UInt64, and negative ones become Int64. Both
                        // then go through the text parse below, so -1 from an sbyte-based enum
                        // becomes the text "-1".
                        value = (enumValue.CompareTo(defaultValue) >= 0) ?
                                  (object)Convert.ToUInt64(value) : (object)Convert.ToInt64(value);
                    }

                    // Common path: numbers become their text form and are parsed. A long
                    // 5000000000 aimed at an int-based enum throws OverflowException here, which
                    // is caught below and yields false.
                    retv = (EnumType)Enum.Parse(typeof(EnumType), value.ToString());
                }

                // Enum.Parse accepts any number that fits the underlying type, even one that names
                // no member. The IsValidEnumValue extension is the check that rejects such values.
                if (!((Enum)(object)retv).IsValidEnumValue())
                {
                    retv = default(EnumType);
                    return false;
                }

            }
            catch (ArgumentException)
            {
                retv = default(EnumType);
                return false;
            }
            catch (OverflowException)
            {
                retv = default(EnumType);
                return false;
            }
            catch (InvalidCastException)
            {
                retv = default(EnumType);
                return false;
            }
            catch (Exception ex)
            {
                // Wraps unexpected failures with the value, its type and the enum's underlying
                // type named in the message, and keeps the cause as the inner exception.
                throw new ArgumentException(
                         String.Format("Can't convert value {0}\n" +
                                       "from the type of {1} into the underlying enum type of {2}\n" +
                                       "because {3}", value, valueType.Name, Enum.GetUnderlyingType(enumType).Name, ex.Message), ex);
            }
            return true;
        }
    }

    public class EnumConverterEx : System.ComponentModel.EnumConverter
    {
        public EnumConverterEx(Type enumType) : base(enumType)
        {
        }

        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Only the text before the first space is parsed, so "Fast (0x00000003)", as
                // written by ConvertTo, reads back as "Fast".
                string valueString = ((string)value).Split(' ')[0];
                return Enum.Parse(EnumType, valueString);
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(String))
            {
                // The enum "X" format gives the numeric value in hex, zero-padded to the width of
                // the underlying type. For example, Fast = 3 on an int-based enum shows as "Fast
                // (0x00000003)".
                return string.Format("{0} (0x{0:X})", value);
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }

    /// <summary>
    /// this converters convert fromat "0x...... (Integer)" string to value type
    /// </summary>
    public class DecimalConverterEx : System.ComponentModel.DecimalConverter
    {
        /// <summary>
        /// Parses either "0x0000001F (31)" or a plain number, into the exact integer type of the
        /// property being edited. That type is read from context.PropertyDescriptor, so a context
        /// with a descriptor is required.
        /// </summary>
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                System.Globalization.NumberStyles numberstyle;
                string valueString;
                // A space-separated string keeps only its first token, the hex part. A single
                // token such as "1,234" is used whole.
                string[] part = ((string)value).Split(' ');
                if (part.Length > 1)
                {
                    valueString = part[0];
                }
                else
                {
                    valueString = (string)value;
                }
                
                // The prefix test is case-sensitive: "0X1F" falls through to the decimal branch
                // and then fails to parse there. After the two characters are stripped, the digits
                // are read as hex, so "FF" parsed into an sbyte property gives -1.
                if (valueString.StartsWith("0x"))
                {
                    // hex number
                    valueString = valueString.Substring(2);
                    numberstyle = System.Globalization.NumberStyles.HexNumber;
                }
                else
                {
                    // Decimal text may carry the parentheses of the display form, surrounding
                    // spaces, a sign and thousands separators, so "(1,234)" parses as 1234.
                    valueString = valueString.Replace("(", "");
                    valueString = valueString.Replace(")", "");
                    numberstyle = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowThousands;
                }

                if (context.PropertyDescriptor.PropertyType == typeof(byte))
                {
                    return byte.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(sbyte))
                {
                    return sbyte.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(UInt16))
                {
                    return UInt16.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(Int16))
                {
                    return Int16.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(UInt32))
                {
                    return UInt32.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(Int32))
                {
                    return Int32.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(UInt64))
                {
                    return UInt64.Parse(valueString, numberstyle);
                }
                else if (context.PropertyDescriptor.PropertyType == typeof(Int64))
                {
                    return Int64.Parse(valueString, numberstyle);
                }
                else
                {
                    // Only the eight integer types are handled. Any other property type, including
                    // decimal itself, throws NotSupportedException.
                    throw new NotSupportedException();
                }
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // The hex width is two digits per byte of the boxed value, so a UInt32 gives X8 and a
            // byte gives X2. For example, 31 as a UInt32 shows as "0x0000001F (31)".
            string format = "0x{0:X" + Convert.ToString(System.Runtime.InteropServices.Marshal.SizeOf(value) * 2) + "} ({1})";
            UInt64 values;
            // A non-negative value parses as UInt64 and is shown with thousands separators, such
            // as "0x000004D2 (1,234)" for the UInt32 1234.
            if (UInt64.TryParse(value.ToString(), out values))
            {
                if (destinationType == typeof(String))
                {
                    return string.Format(format, values, values.ToString("#,#0"));
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }
            else
            {
                if (destinationType == typeof(String))
                {
                    // A negative value fails the UInt64 parse and lands here. Hex formatting of a
                    // negative integer gives its two's complement at its own width, so sbyte -1
                    // shows as "0xFF (-1)".
                    return string.Format(format, value, Convert.ToInt64(value).ToString("#,#0"));
                }
                else
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
            }
        }
    }

    /// <summary>
    /// this converters convert fromat "... MB (... Integer)" string to decimal value type
    /// </summary>
    public class ByteFormatConverter : System.ComponentModel.DecimalConverter
    {
        /// <summary>
        /// Reads "&lt;number&gt; &lt;unit&gt; ..." where the unit is GB, MB or KB, in powers of
        /// 1024. Example: "1.5 MB (1,572,864 bytes)" gives 1.5 × 1048576 = 1572864. The result is
        /// returned as an Int64, not as a decimal.
        /// </summary>
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                string[] part = ((string)value).Split(' ');
                double doubleValue = 0.0;
                if (part.Length > 1)
                {
                    if (part[1] == "GB")
                    {
                        doubleValue = Convert.ToDouble(part[0]) * 1024.0 * 1024.0 * 1024.0;
                    }
                    else if (part[1] == "MB")
                    {
                        doubleValue = Convert.ToDouble(part[0]) * 1024.0 * 1024.0;
                    }
                    else if (part[1] == "KB")
                    {
                        doubleValue = Convert.ToDouble(part[0]) * 1024.0;
                    }
                    else
                    {
                        // An unknown second token leaves the number unscaled, so "512 bytes" gives
                        // 512.
                        doubleValue = Convert.ToDouble(part[0]);
                    }
                        
                    // Convert.ToInt64 rounds a fractional double to the nearest integer, with
                    // halves going to the even neighbour.
                    return Convert.ToInt64(doubleValue);
                }
                else if (part.Length == 1)
                {
                    // A bare number must be plain integer text. An empty string also lands here,
                    // because Split returns one empty part, and Convert.ToInt64 throws
                    // FormatException for it.
                    return Convert.ToInt64(part[0]);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(String))
            {
                // Utils.ScaleBytes supplies the scaled text, and the exact count follows with
                // thousands separators, giving the "... ( ... bytes)" form that ConvertFrom reads
                // back through its first two tokens.
                return Utils.ScaleBytes(value) + string.Format(" ({0} bytes)", Convert.ToUInt64(value).ToString("#,#0"));
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }

    [System.Windows.Data.ValueConversion(typeof(UInt32), typeof(string))]
    public class DecToHexConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always eight hex digits, whatever the value's width: 31 shows as "0x0000001F".
            return string.Format("0x{0:X8}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The first two characters are dropped without being checked, so the edited text must
            // keep a two-character prefix such as "0x". The rest is parsed as hex into a UInt32.
            return UInt32.Parse(((string)value).Substring(2), System.Globalization.NumberStyles.HexNumber);
        }

        #endregion
    }

    [System.Windows.Data.ValueConversion(typeof(string), typeof(bool))]
    public class AccessToEnabledConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool ret = true;
            // Access codes "RO" and "ROZ" disable editing. Every other string enables it.
            switch (value.ToString())
            {
                case "RO":
                    ret = false;
                    break;
                case "ROZ":
                    ret = false;
                    break;
                default:
                    break;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The mapping back only produces "RO" or "RW", so a source value of "ROZ" or any other
            // code is not restored.
            if ((bool)value == false)
            {
                return "RO";
            }

            return "RW";
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class FieldDescriptionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[0] is the description and values[1] an optional note. A note that is null or
            // empty adds nothing. Otherwise the output is "<description>\r\n\r\nNOTE: <note>".
            var description = values[0].ToString();
            string informativeNote = null;
            if (values[1] != null)
            {
                informativeNote = values[1].ToString();
            }

            return string.Format("{0}{1}", description, string.IsNullOrEmpty(informativeNote) ? string.Empty
                                                                                               : string.Format("\r\n\r\nNOTE: {0}", informativeNote));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            string[] separators = { "\r\n\r\nNOTE: " };
            // Splits on the "\r\n\r\nNOTE: " that Convert inserts and drops empty pieces. For
            // "Enable\r\n\r\nNOTE: x" the result is "Enable" and "x".
            return ((string)value).Split(separators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
