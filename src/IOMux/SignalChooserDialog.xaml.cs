using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace IOMux
{
    /// <summary>
    /// Asks for the instance and signal to load a saved signal into when the chip has no signal of
    /// that name or no instance of that name. The signal list shows the signals of the instance
    /// picked on the left.
    /// </summary>
    public partial class SignalChooserDialog : Window
    {
        public SignalChooserDialog(Window parent, SignalDesign signalDesign, string chipName, List<InstanceViewModel> instances)
            : this(parent, signalDesign.NativeInstance, signalDesign.Name, chipName, instances)
        {
        }

        public SignalChooserDialog(Window parent, OldSignalDesign signalDesign, string chipName, List<InstanceViewModel> instances)
            : this(parent, signalDesign.NativeInstance, signalDesign.Name, chipName, instances)
        {
        }

        private SignalChooserDialog(Window parent, string instanceName, string signalName, string chipName, List<InstanceViewModel> instances)
        {
            this.InitializeComponent();

            this.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Warning.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            this.Owner = parent;
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            Description.Inlines.Add(new Run("Signal "));
            Description.Inlines.Add(new Bold(new Run(string.Format("{0} {1}", instanceName, signalName))));
            Description.Inlines.Add(new Run(string.Format(" was not found in the {0} chip database.\n\nPlease choose an instance and one of its signals below.", chipName)));
            InstanceChoices.ItemsSource = instances;
            InstanceChoices.SelectedItem = instances.Find(i => i.Name == instanceName);
        }

        /// <summary>
        /// Stays None until OK is pressed, so closing the window tells the caller to stop loading;
        /// the choice is InstanceChoices.SelectedItem and SignalChoices.SelectedItem.
        /// </summary>
        public MessageBoxResult Result { get; set; }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            Close();
        }
    }
}
