using MeldeTro.Resources;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace MeldeTro
{
    public partial class App : Application
    {
        /// <summary>
        /// Launches the game first when asked to, then shows the log window (minimized for the
        /// startup shortcut's "Silent" argument or after launching the game with the hide option)
        /// and starts the client.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var settings = MeldeTro.Properties.Settings.Default;
            var minimize = e.Args.Contains("Silent");

            if ((AutoStartMethod)settings.AutoStartMethod == AutoStartMethod.StartESO)
            {
                try
                {
                    Process.Start(settings.ESOPath);
                    minimize |= settings.HideAfterAutoStart;
                }
                catch (Exception ex)
                {
                    Util.LogError(ex);
                    MessageBox.Show(StringResource.ErrorUnableToLaunchESO);
                }
            }

            var window = new MainWindow { DataContext = new MainWindowViewModel() };
            if (minimize)
            {
                window.WindowState = WindowState.Minimized;
            }
            window.Closed += (sender, args) => WELTERIXCmd.Instance.RequestStop();
            MainWindow = window;
            window.Show();

            WELTERIXCmd.Instance.InitializeAsync();
        }
    }
}
