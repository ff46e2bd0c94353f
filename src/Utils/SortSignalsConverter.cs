/*
 * Returns the default collection view of a collection of SignalViewModel, with
 * StringLogicalComparer.Default set as its custom sort; the conversion works one way only.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Collections.Generic;
using IOMux;

namespace Utils
{
    public class SortSignalsConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var signals = value as IEnumerable<SignalViewModel>;

            // The default view is shared by every binding to the same collection, so the sort
            // applies to all of them. The cast requires a source whose default view is a
            // ListCollectionView, such as a list.
            ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(signals);
            if (lcv != null)
                lcv.CustomSort = StringLogicalComparer.Default;
            return lcv;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
