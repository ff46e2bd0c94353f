/*
 * The search box above the signal tree. The main window handles its TextChanged event and reads
 * Text to mark the matching instances, signals and modes.
 */
using System.Windows.Controls;

namespace Utils
{
    public class SearchTextBox : TextBox
    {
    }
}
