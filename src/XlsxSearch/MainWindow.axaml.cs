/*
 * Main window of a desktop tool that searches a folder of Excel workbooks for a keyword and lists
 * each matching cell in a grid. A search runs the search service on a background task and fills
 * the grid. It then enables copying the hits as tab-separated text and records the keyword in a
 * newest-first history capped at ten entries. The keyword history and an AppSettings object are
 * saved as JSON next to the executable when that folder is writable, and in the user profile
 * otherwise. The constructor loads history, then settings (which applies the saved theme), then
 * picks a default search folder.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace XlsxSearch;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved once, when the type is first used; the probe in GetHistoryFilePath may create and
    /// delete a file at that moment.
    /// </summary>
    private static readonly string HistoryFilePath =
    GetHistoryFilePath();

    private static readonly string SettingsFilePath =
        GetSettingFilePath();

    public static readonly Dictionary<string, string> ThemeMap
    = new()
    {
        { "Sakura","Theme/ThemeSakura.axaml" },
        { "Aqua","Theme/ThemeAqua.axaml" },
        { "Dark","Theme/ThemeDark.axaml" },
        { "Standard","Theme/ThemeStandard.axaml" }
    };


    /// <summary>
    /// Replaced wholesale by LoadSettings when a settings file deserializes; its ThemeName is
    /// passed to SettingsWindow and written out by SaveSettings.
    /// </summary>
    public AppSettings _settings
        = new AppSettings();
    /// <summary>
    /// Newest keyword first, at most ten entries; the same instance is bound to KeywordBox and
    /// serialized to the history file.
    /// </summary>
    private readonly List<string> _keywordHistory = new();

    public MainWindow()
    {
        InitializeComponent();
        LoadKeywordHistory();
        LoadSettings();

        // The default search folder is the Desktop when it exists, otherwise the user profile
        // folder.
        var desktop =
        Environment.GetFolderPath(
            Environment.SpecialFolder.Desktop);

        if (Directory.Exists(desktop))
        {
            FolderBox.Text = desktop;
        }
        else
        {
            FolderBox.Text =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile);
        }

    }

    private async void OnSearchClicked(
    object sender,
    RoutedEventArgs e)
    {
        var folder = FolderBox.Text;
        var keyword = KeywordBox.Text;
        // Copying is turned off up front so it stays off when the inputs are blank or the search
        // throws; only a search with at least one hit turns it back on.
        CopyButton.IsEnabled = false;

        // Blank input returns before the try block, so the search button is never disabled in that
        // case.
        if (string.IsNullOrWhiteSpace(folder) ||
            string.IsNullOrWhiteSpace(keyword))
            return;

        try
        {
            SearchButton.IsEnabled = false;
            ResultGrid.ItemsSource = null;

            // The folder scan runs on a thread-pool task so the window stays responsive; the grid
            // and labels are set only after the await, back on the calling context.
            var result
            = await Task.Run(() =>
                XlsxTextSearchService
                    .SearchExcelFolder(
                        folder,
                        keyword));

            ResultGrid.ItemsSource = result;
            HitCountText.Text =
                $"{result.Count} hits";

            if (result.Count > 0)
            {
                CopyButton.IsEnabled = true;
            }

            // Only a search that finished without throwing is recorded in the history.
            AddKeywordHistory(keyword);

        }
        catch (Exception ex)
        {
            // An exception from the search is shown as a modal message instead of escaping the
            // async void handler.
            await ShowErrorAsync(
                ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the button is re-enabled after every attempted
            // search.
            SearchButton.IsEnabled = true;
        }
    }

    private async void OnBrowseFolderClicked(
    object sender,
    RoutedEventArgs e)
    {
        var topLevel =
            TopLevel.GetTopLevel(this);

        if (topLevel == null)
            return;

        Avalonia.Platform.Storage.IStorageFolder? startFolder = null;

        // The picker opens at the current folder only when that text names an existing directory;
        // otherwise the platform chooses the start location.
        if (!string.IsNullOrWhiteSpace(FolderBox.Text) &&
            Directory.Exists(FolderBox.Text))
        {
            startFolder =
                await topLevel.StorageProvider.TryGetFolderFromPathAsync(
                    FolderBox.Text);
        }

        var options =
            new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select folder",
                AllowMultiple = false,
                SuggestedStartLocation = startFolder
            };

        var result =
            await topLevel.StorageProvider.OpenFolderPickerAsync(options);

        if (result.Count > 0)
        {
            // Prefers the local file-system path; if the picked folder has none, the URI text is
            // used instead.
            FolderBox.Text =
                result[0].TryGetLocalPath() ?? result[0].Path.ToString();
        }
    }

    /// <summary>
    /// Moves a keyword to the front, keeping entries unique and capped at ten, then refreshes the
    /// box and saves. Example: with ten entries and a new keyword, the insert makes eleven and
    /// RemoveAt(10) drops the oldest; with a keyword already present, Remove then Insert leaves the
    /// count unchanged.
    /// </summary>
    private void AddKeywordHistory(string keyword)
    {
        // 既存削除
        _keywordHistory.Remove(keyword);

        // 先頭追加
        _keywordHistory.Insert(0, keyword);

        // 10件制限
        if (_keywordHistory.Count > 10)
        {
            _keywordHistory.RemoveAt(10);
        }

        // UI更新
        KeywordBox.ItemsSource = null;
        // The null assignment just before forces a rebind; reassigning the same list reference
        // alone would not be seen as a change.
        KeywordBox.ItemsSource = _keywordHistory;

        // 保存
        SaveKeywordHistory();
    }

    private async Task ShowErrorAsync(string message)
    {
        // A plain fixed-size window holding the wrapped message; awaiting ShowDialog keeps the
        // caller paused until it is closed.
        var window =
            new Window
            {
                Width = 400,
                Height = 150,
                Title = "Error",
                Content =
                    new TextBlock
                    {
                        Text = message,
                        Margin = new Avalonia.Thickness(20),
                        TextWrapping =
                            Avalonia.Media.TextWrapping.Wrap
                    }
            };

        await window.ShowDialog(this);
    }

    private void OnHomeClicked(
    object sender,
    RoutedEventArgs e)
    {
        FolderBox.Text =
            Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile);
    }
    private void OnDesktopClicked(
    object sender,
    RoutedEventArgs e)
    {
        FolderBox.Text =
            Environment.GetFolderPath(
                Environment.SpecialFolder.Desktop);
    }

    private async void OnCopyClicked(
        object sender,
        RoutedEventArgs e)
    {
        // Works only when the grid is bound to ExcelTextHitDto items, as a search sets it; each
        // hit becomes one line of file path, sheet, cell address and text, separated by tabs.
        if (ResultGrid.ItemsSource is not IEnumerable<ExcelTextHitDto> results)
            return;

        var sb = new System.Text.StringBuilder();

        foreach (var r in results)
        {
            sb.AppendLine(
                $"{r.FilePath}\t{r.SheetName}\t{r.CellAddress}\t{r.Text}");
        }

        await TopLevel.GetTopLevel(this)
            .Clipboard.SetTextAsync(sb.ToString());
    }

    private void OnResultDoubleTapped(
    object sender,
    RoutedEventArgs e)
    {
        if (ResultGrid.SelectedItem is not ExcelTextHitDto row)
            return;

        try
        {
            // UseShellExecute opens the workbook with the application the system associates with
            // it; any failure to launch is silently ignored.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = row.FilePath,
                    UseShellExecute = true
                });
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result leaves the history as it was, and startup
    /// continues.
    /// </summary>
    private void LoadKeywordHistory()
    {
        try
        {

            if (!File.Exists(HistoryFilePath))
            {
                Console.WriteLine("ファイルなし:" + HistoryFilePath);
                return;
            }

            var json =
                File.ReadAllText(HistoryFilePath);

            var list =
                JsonSerializer.Deserialize<List<string>>(
                    json);

            if (list != null)
            {
                _keywordHistory.Clear();
                _keywordHistory.AddRange(list);

                KeywordBox.ItemsSource =
                    _keywordHistory;
            }
        }
        catch
        {
            // 起動継続
        }
    }

    private void SaveKeywordHistory()
    {
        try
        {
            var folder =
                Path.GetDirectoryName(
                    HistoryFilePath);

            // Ensures the target folder exists before writing; the list is stored as a plain JSON
            // array of strings.
            Directory.CreateDirectory(folder);

            var json =
                JsonSerializer.Serialize(
                    _keywordHistory);

            File.WriteAllText(
                HistoryFilePath,
                json);

            Console.WriteLine(
                "保存成功:" + folder);
        }
        catch
        {
            Console.WriteLine("保存失敗");
        }
    }

    /// <summary>
    /// Checks whether the executable's folder is writable: an existing file must open for writing,
    /// and otherwise a probe file is written and deleted. Any exception falls back to a
    /// dot-prefixed file in the user profile.
    /// </summary>
    private static string GetHistoryFilePath()
    {
        try
        {
            string exeFolder =
                AppContext.BaseDirectory;

            string path =
                Path.Combine(
                    exeFolder,
                    "xlsxsearch_history.json");

            if (File.Exists(path))
            {
                using (File.Open(
                    path,
                    FileMode.Open,
                    FileAccess.Write))
                {
                    // 書込み可能
                }

                return path;
            }

            // ファイルが無い場合は
            // 作成できるか確認
            File.WriteAllText(path, "test");

            File.Delete(path);

            return path;
        }
        catch
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder
                        .UserProfile),
                ".xlsxsearch_history.json");
        }
    }

    public void ApplyTheme(string themeName)
    {
        //見つからなかった場合、処理をそのまま終了
        if (!ThemeMap.TryGetValue(
            themeName,
            out string? themePath))
            return;

        var app = Avalonia.Application.Current;

        var baseUri =
        new Uri("avares://XlsxSearch/");

        var themeUri =
            new Uri(
                "avares://XlsxSearch/" +
                themePath);

        // 既存テーマ削除
        for (int i =
            app.Styles.Count - 1;
            i >= 0;
            i--)
        {
            // Walking the styles backward keeps RemoveAt from shifting entries that have not been
            // visited yet.
            if (app.Styles[i]
                    is Avalonia.Markup.Xaml
                        .Styling.StyleInclude si)
            {
                if (si.Source != null &&
                    si.Source.ToString()
                        .Contains("/Theme/"))
                {
                    app.Styles.RemoveAt(i);
                }
            }
        }

        // 新テーマ追加
        app.Styles.Add(
            new Avalonia.Markup.Xaml
                .Styling.StyleInclude(baseUri)
            {
                Source = themeUri
            });
    }
    private void OnSettingsClicked(
    object sender,
    RoutedEventArgs e)
    {
        var win =
            new SettingsWindow(
                _settings.ThemeName);

        win.ShowDialog(this);

        SaveSettings();
    }
    /// <summary>
    /// Same writability probe as GetHistoryFilePath, applied to the settings file.
    /// </summary>
    private static string GetSettingFilePath()
    {
        try
        {
            string exeFolder =
                AppContext.BaseDirectory;

            string path =
                Path.Combine(
                    exeFolder,
                    "xlsxsearch_settings.json");

            if (File.Exists(path))
            {
                using (File.Open(
                    path,
                    FileMode.Open,
                    FileAccess.Write))
                {
                    // 書込み可能
                }

                return path;
            }

            // ファイルが無い場合は
            // 作成できるか確認
            File.WriteAllText(path, "test");

            File.Delete(path);

            return path;
        }
        catch
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder
                        .UserProfile),
                ".xlsxsearch_settings.json");
        }
    }

    /// <summary>
    /// Replaces the defaults only when the file deserializes to a non-null object, then applies its
    /// theme; a missing or bad file keeps the defaults and the current styles.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
                return;

            string json =
                File.ReadAllText(
                    SettingsFilePath);

            var loaded =
                JsonSerializer
                .Deserialize<AppSettings>(
                    json);

            if (loaded != null)
            {
                _settings = loaded;

                // テーマを反映
                ApplyTheme(
                    _settings.ThemeName);
            }
        }
        catch
        {
            // 起動継続
        }
    }


    /// <summary>
    /// Writes indented JSON to the resolved path. Unlike the history save, it does not create the
    /// folder first, and failures are only logged to the console.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            string json =
                JsonSerializer.Serialize(
                    _settings,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

            File.WriteAllText(
                SettingsFilePath,
                json);
        }
        catch
        {
            Console.WriteLine("設定保存失敗");
        }
    }

}
