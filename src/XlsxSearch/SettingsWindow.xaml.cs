/*
 * Dialog for choosing a theme: it lists the keys of MainWindow.ThemeMap, preselects the current
 * theme name, and on apply hands the chosen name to the owning MainWindow, which applies the
 * theme, stores the name in its settings and saves them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace XlsxSearch;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
    }

    public SettingsWindow(string currentThemeName)
    {
        InitializeComponent(true);

        // テーマ名リストを表示
        ThemeBox.ItemsSource = MainWindow.ThemeMap.Keys;

        // 現在のテーマを選択状態にする
        ThemeBox.SelectedItem = currentThemeName;
    }

    private void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        // Clicking apply with no theme selected does nothing.
        if (ThemeBox.SelectedItem is not string name) return;

        // Nothing is applied or saved unless the dialog's owner is a MainWindow, so it must be
        // opened with that window as its owner.
        if (Owner is MainWindow main)
        {
            // 親ウィンドウのテーマ適用
            main.ApplyTheme(name);

            // 設定保存（AppSettings はMainWindow側が保持しているため）
            main._settings.ThemeName = name;
            main.SaveSettings();
        }
    }
}
