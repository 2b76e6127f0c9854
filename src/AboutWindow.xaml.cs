/*
 * Code-behind for a window that loads its XAML layout and closes itself when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace FTPQuickLink
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            this.InitializeComponent();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                base.Close();
            }
            // Runs even after Close, so every key, Escape included, still reaches the base
            // handler.
            base.OnKeyDown(e);
        }
    }
}
