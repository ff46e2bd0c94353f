/*
 * Shows a window for editing the comment on one named signal. It is owned by the caller's window,
 * placed at a given point and filled with the current text. OK stores the edited text and reports
 * acceptance.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace IOMux
{
    /// <summary>
    /// Interaction logic for AddCommentDialog.xaml
    /// </summary>
    public partial class AddCommentDialog : Window
    {
        private String Comment;

        /// <summary>
        /// Top and Left take the point's Y and X unchanged, so location must already be in WPF
        /// window-placement units.
        /// </summary>
        public AddCommentDialog(Window parent, String port, Point location, String comment)
        {
            InitializeComponent();
            Owner = parent;
            Title = String.Format("Add a comment for signal {0}.",port);
            this.Top = location.Y;
            this.Left = location.X;
            CommentTextBox.Text = comment;
            CommentTextBox.Focus();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            Comment = CommentTextBox.Text;
            // Setting DialogResult ends a ShowDialog call with true, which the caller reads as
            // acceptance.
            this.DialogResult = true;
            this.Close();
        }
    }
}
