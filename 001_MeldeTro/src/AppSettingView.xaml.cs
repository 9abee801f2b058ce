/*
 * Settings window bound to its own AppSettingViewModel. Save asks that view model to store the
 * settings and then closes; Cancel closes without saving.
 */
using System.Windows;

namespace MeldeTro
{
    public partial class AppSettingView : Window
    {
        private readonly AppSettingViewModel _viewModel = new AppSettingViewModel();

        public AppSettingView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveSetting();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
