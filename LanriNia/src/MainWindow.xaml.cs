/*
 * Main window that the user can drag by holding the left mouse button anywhere on it that does not
 * handle the press first.
 */
using System.Windows;
using System.Windows.Input;

namespace LanriNia
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            WindowBehavior();
        }

        private void WindowBehavior()
        {
            MouseDown += (_, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    e.Handled = true;
                    // DragMove throws if the left button is no longer down; the exception is
                    // swallowed so the drag simply does not start.
                    try { DragMove(); } catch { }
                }
            };
        }
    }
}
