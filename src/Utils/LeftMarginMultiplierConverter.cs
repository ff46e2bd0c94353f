/*
 * Turns a TreeViewItem into a left margin of Length times its nesting depth, as computed by
 * TreeViewHelper.GetDepth; the conversion works one way only.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace Utils
{
    public class LeftMarginMultiplierConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets the length of a single indent
        /// </summary>
        public double Length
        {
            get;
            set;
        }

        /// <summary>
        /// Evaluates the treeview item and returns the appropriate margin
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other value, including null, gives a zero margin.
            TreeViewItem item = value as TreeViewItem;
            if (item == null)
            {
                return new Thickness(0);
            }

            // For example, Length 19 and an item two levels below a root item give a left margin
            // of 38, while root items get 0.
            return new Thickness(Length * item.GetDepth(), 0, 0, 0);
        }

        /// <summary>
        /// Unused in this implentation
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
