/*
 * Compares strings in logical order: runs of digits are compared as numbers, so "SPI2" sorts before
 * "SPI10", and other characters compare without regard to case. As a non-generic IComparer (the
 * CustomSort of the tree's sort converters) it compares the text of any two items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Utils
{
    public sealed class StringLogicalComparer : IComparer, IComparer<string>
    {
        private static readonly StringLogicalComparer _default = new StringLogicalComparer();

        private StringLogicalComparer() { }

        public static StringLogicalComparer Default
        {
            get { return _default; }
        }

        public int Compare(object x, object y)
        {
            return Compare(x == null ? null : x.ToString(), y == null ? null : y.ToString());
        }

        public int Compare(string x, string y)
        {
            if (x == null || y == null)
            {
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            }

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                int result;
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int startX = i, startY = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // Leading zeros are dropped, so the longer run of digits is the larger number.
                    string numberX = x.Substring(startX, i - startX).TrimStart('0');
                    string numberY = y.Substring(startY, j - startY).TrimStart('0');
                    result = (numberX.Length != numberY.Length) ? numberX.Length.CompareTo(numberY.Length)
                                                                : string.CompareOrdinal(numberX, numberY);
                }
                else
                {
                    result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    i++;
                    j++;
                }

                if (result != 0)
                {
                    return result;
                }
            }

            int tail = (x.Length - i).CompareTo(y.Length - j);
            return (tail != 0) ? tail : string.CompareOrdinal(x, y);
        }
    }
}
