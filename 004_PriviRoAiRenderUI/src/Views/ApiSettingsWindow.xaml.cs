/*
 * Code-behind for the API settings window. On first load it reads saved settings and fills the API
 * key box and remember checkbox in code, since PasswordBox.Password is not a bindable property.
 * Test and save pass the key straight from the box to the view model.
 */
using System;
using System.Threading;
using System.Windows;
using PriviRo.AiRender.UI.ViewModels;

namespace PriviRo.AiRender.UI.Views;

/// <summary>
/// API 设置窗口：由打开它的一方提供视图模型。
/// </summary>
public partial class ApiSettingsWindow : Window
{
    private readonly ApiSettingsViewModel _viewModel;

    public ApiSettingsWindow(ApiSettingsViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        DataContext = _viewModel;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// 读取已保存的设置；已记住的 API Key 直接填入输入框。
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        // Loaded can fire again when the window is re-added to the visual tree; unsubscribing
        // stops a reload from overwriting a key typed since.
        Loaded -= OnLoaded;
        try
        {
            await _viewModel.LoadAsync();
            ApiKeyBox.Password = _viewModel.StoredApiKey ?? string.Empty;
            // The checkbox is ticked exactly when a key was stored.
            RememberApiKeyCheckBox.IsChecked = _viewModel.StoredApiKey is not null;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "读取设置失败：" + exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void TestConnectionClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // Errors are swallowed here, so a failed test shows no dialog.
            await _viewModel.TestConnectionAsync(ApiKeyBox.Password, CancellationToken.None);
        }
        catch (Exception)
        {
            // The view model has already shown the failure in the connection status.
        }
    }

    private async void SaveClick(object sender, RoutedEventArgs eventArgs)
    {
        try
        {
            // IsChecked is a nullable bool; only true counts as remember, so an indeterminate box
            // does not.
            await _viewModel.SaveAsync(ApiKeyBox.Password, RememberApiKeyCheckBox.IsChecked == true);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "保存设置失败：" + exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
