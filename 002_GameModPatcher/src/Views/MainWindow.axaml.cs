/*
 * Code-behind for the patcher window. Its button handlers forward to the MainWindowViewModel set
 * as DataContext, and the folder button first asks the user to pick one local folder.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GameModPatcher.ViewModels;

namespace GameModPatcher.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    private async void SelectFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "게임 폴더 선택",
            AllowMultiple = false
        });

        // A cancelled picker, or a folder without a local path, gives null and leaves the state as
        // it was.
        var folderPath = folders.FirstOrDefault()?.TryGetLocalPath();
        if (folderPath != null)
            await ViewModel.SelectGameFolderAsync(folderPath);
    }

    private async void Continue_Click(object? sender, RoutedEventArgs e)
    {
        await ViewModel.ContinuePatchAsync();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
