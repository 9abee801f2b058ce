/*
 * Main log window code-behind; it only loads its XAML layout.
 */
using System.Windows;

namespace MeldeTro
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
