/*
 * Feeds the main window. It copies status, busy state, last sync time and log messages raised by
 * WELTERIXCmd.Instance into bindable properties and a capped message collection. It also offers
 * commands to copy a message, open a help page and open the settings dialog. One lock guards the
 * collection, so events raised off the UI thread can add to it while WPF reads it.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Diagnostics;
using System.Windows.Data;
using System;
using MeldeTro.WPF.MVVM;

namespace MeldeTro
{
    class MainWindowViewModel : ViewModelBase
    {
        public ObservableCollection<ConsoleMessage> ConsoleMessages { get; private set; }

        public ConsoleMessage SelectedConsoleMessage { get; set; }

        public RelayCommand CopyConsoleMessageCommand { get; private set; }

        public RelayCommand ViewHelpCommand { get; private set; }

        public RelayCommand OpenSettingCommand { get; private set; }

        /// <summary>
        /// This lock is shared with WPF through EnableCollectionSynchronization, so every change to
        /// ConsoleMessages must hold it.
        /// </summary>
        private object _consoleMessagesLock;

        private string _statusText;
        private string _lastSyncTimeString;
        private bool _progressBarIsIndeterminate;

        public MainWindowViewModel()
        {
            ConsoleMessages = new ObservableCollection<ConsoleMessage>();

            _consoleMessagesLock = new object();
            BindingOperations.EnableCollectionSynchronization(ConsoleMessages, _consoleMessagesLock);

            CopyConsoleMessageCommand = new RelayCommand(
                (param) => { CopySelectedConsoleMessage(); },
                (param) => { return SelectedConsoleMessage != null; });
            ViewHelpCommand = new RelayCommand((param) => { ShowWebPage(new Uri(@"http://marketsite.example/help/")); });
            OpenSettingCommand = new RelayCommand((param) => { OpenSetting(); });

            // Buffered messages are loaded before the event handlers are attached below. A null
            // result from ReadBuffer skips the load.
            var storedMessages = WELTERIXCmd.Instance.ReadBuffer();
            if (storedMessages != null)
            {
                lock (_consoleMessagesLock)
                {
                    foreach (var msg in storedMessages)
                    {
                        ConsoleMessages.Add(msg);
                    }
                }
            }

            WELTERIXCmd.Instance.DataSynced += OnDataSynced;
            WELTERIXCmd.Instance.IsBusyChanged += OnIsBusyChanged;
            WELTERIXCmd.Instance.StatusChanged += OnStatusChanged;
            WELTERIXCmd.Instance.MessageReceived += OnMessageReceived;
        }

        public string StatusText
        {
            get
            {
                return _statusText;
            }

            set
            {
                _statusText = value;
                OnPropertyChanged("StatusText");
            }
        }

        public string LastSyncTimeString
        {
            get
            {
                return _lastSyncTimeString;
            }

            set
            {
                _lastSyncTimeString = value;
                OnPropertyChanged("LastSyncTimeString");
            }
        }

        public bool ProgressBarIsIndeterminate
        {
            get
            {
                return _progressBarIsIndeterminate;
            }

            set
            {
                _progressBarIsIndeterminate = value;
                OnPropertyChanged("ProgressBarIsIndeterminate");
            }
        }

        private void OnStatusChanged(object sender, string e)
        {
            StatusText = e;
        }

        private void OnIsBusyChanged(object sender, bool e)
        {
            ProgressBarIsIndeterminate = e;
        }

        private void OnDataSynced(object sender, DateTime e)
        {
            // Uses the local time when the event is handled. The DateTime carried by the event is
            // ignored.
            LastSyncTimeString = DateTime.Now.ToShortTimeString();
        }

        private void OnMessageReceived(object sender, ConsoleMessage e)
        {
            AppendConsoleMessage(e);
        }

        private void AppendConsoleMessage(ConsoleMessage msg)
        {
            lock(_consoleMessagesLock)
            {
                ConsoleMessages.Add(msg);
                // Drops the oldest entry once the cap is passed. With a cap of 100, the 101st add
                // removes index 0 and leaves 100.
                if (ConsoleMessages.Count > Constants.MessageListMaxCount)
                {
                    ConsoleMessages.RemoveAt(0);
                }
            }
        }

        private void ShowWebPage(Uri uri)
        {
            System.Diagnostics.Process.Start(uri.ToString());
        }

        private void OpenSetting()
        {
            var window = new AppSettingView();
            // ShowDialog is modal, so this blocks until the settings window closes.
            window.ShowDialog();
        }

        private void CopySelectedConsoleMessage()
        {
            System.Windows.Clipboard.SetText(SelectedConsoleMessage.Text); 
        }

    }
}
