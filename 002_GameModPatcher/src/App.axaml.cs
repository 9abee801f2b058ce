/*
 * Avalonia application class. It loads its XAML and, under a classic desktop lifetime, creates the
 * main window with a fresh view model, then starts that view model on the extracted patch data.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GameModPatcher.Services;
using GameModPatcher.ViewModels;
using GameModPatcher.Views;

namespace GameModPatcher;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// 메인 창을 띄운 뒤 실행 파일 옆의 patchdata.bin으로 초기화를 시작합니다.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainWindowViewModel();
            desktop.MainWindow = new MainWindow { DataContext = viewModel };
            // The task is not awaited, so the window appears while the game search and hash check
            // run.
            _ = viewModel.InitializeAsync(new PatchDataExtractor().ExtractPatchData());
        }

        base.OnFrameworkInitializationCompleted();
    }
}
