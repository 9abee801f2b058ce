/*
 * Backs a settings dialog. The constructor copies the stored settings into bindable properties,
 * and two commands set ESOPath either from a file dialog or to a fixed launch URI. SaveSetting
 * writes the values back and adds or removes a Startup-folder shortcut. Edits stay in memory until
 * SaveSetting runs.
 */
using Microsoft.Win32;
using System;
using MeldeTro.WPF.MVVM;

namespace MeldeTro
{
    public class AppSettingViewModel : ViewModelBase
    {
        private string _esoPath;
        private AutoStartMethod _autoStartMethod;
        /// <summary>
        /// Fixed URI assigned to ESOPath by UseSteamPathCommand in place of a file path.
        /// </summary>
        private string SteamESOPath = @"steam://rungameid/306130";

        public RelayCommand BrowseESOPathCommand { get; private set; }

        public RelayCommand UseSteamPathCommand { get; private set; }

        public bool HideAfterAutoStart { get; set; }

        public AppSettingViewModel()
        {
            ESOPath = Properties.Settings.Default.ESOPath;
            // The stored setting is an int, and SaveSetting writes it back with the reverse cast,
            // so the enum's numeric values must stay stable.
            AutoStartMethod = (AutoStartMethod)Properties.Settings.Default.AutoStartMethod;
            HideAfterAutoStart = Properties.Settings.Default.HideAfterAutoStart;

            BrowseESOPathCommand = new RelayCommand(
                (param) => { BrowseESOPath(); });
            UseSteamPathCommand = new RelayCommand(
                (param) => { ESOPath = SteamESOPath; });
        }

        public string ESOPath
        {
            get
            {
                return _esoPath;
            }

            set
            {
                _esoPath = value;
                this.OnPropertyChanged("ESOPath");
            }
        }
        public AutoStartMethod AutoStartMethod
        {
            get
            {
                return _autoStartMethod;
            }

            set
            {
                _autoStartMethod = value;
                this.OnPropertyChanged("AutoStartMethod");
            }
        }

        private void BrowseESOPath()
        {
            var fileDialog = new OpenFileDialog();
            // With DereferenceLinks off, picking a shortcut file returns the shortcut's own path
            // rather than its target.
            fileDialog.DereferenceLinks = false;
            fileDialog.InitialDirectory = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            fileDialog.Filter = "(*.*)|*.*";

            // ShowDialog returns a nullable bool, so both cancel and null leave ESOPath unchanged.
            if (fileDialog.ShowDialog() != true)
            {
                return;
            }

            ESOPath = fileDialog.FileName;
        }

        public void SaveSetting()
        {
            Properties.Settings.Default.HideAfterAutoStart = HideAfterAutoStart;
            // Only StartWithWindows keeps a Startup shortcut, and HideAfterAutoStart decides
            // whether "Silent" is passed. Any other method removes the shortcut.
            if (AutoStartMethod == AutoStartMethod.StartWithWindows)
            {
                if (HideAfterAutoStart)
                {
                    Util.CreateShortCut(Environment.SpecialFolder.Startup, "Silent");
                }
                else
                {
                    Util.CreateShortCut(Environment.SpecialFolder.Startup);
                }
            }
            else
            {
                Util.RemoveShortCut(Environment.SpecialFolder.Startup);
            }
            Properties.Settings.Default.AutoStartMethod = (int)AutoStartMethod;

            Properties.Settings.Default.ESOPath = ESOPath;
            // Persists every value assigned above, so it must come after them.
            Properties.Settings.Default.Save();
        }
    }
}
