/*
 * Drives the app's real window on Avalonia's headless platform. Tests set the folder and keyword
 * boxes, raise click or double-tap events directly, then pump the UI dispatcher until the search
 * finishes. Parallel runs are turned off because the saved history and settings files, the PATH
 * variable and the application theme are shared by every test in the process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.Versioning;

[assembly: AvaloniaTestApplication(typeof(XlsxSearch.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XlsxSearch.Tests;

/// <summary>
/// The assembly attribute points the headless test runner here, and BuildAvaloniaApp starts the
/// app's own App class without a display.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>本物の App と MainWindow をヘッドレスで動かす。履歴と設定のファイルは前後で消す。</summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// Both files sit beside the test binaries, and the window tests below read or assert on them.
    /// Deleting them gives each test no saved keywords and the default theme.
    /// </summary>
    private static readonly string HistoryFile = Path.Combine(AppContext.BaseDirectory, "xlsxsearch_history.json");
    private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "xlsxsearch_settings.json");
    private readonly string _folder = Workbooks.NewFolder();

    public WindowTests() => DeleteSavedFiles();

    private static void DeleteSavedFiles()
    {
        // File.Delete does not throw when the file is absent, so this also works on the first run.
        File.Delete(HistoryFile);
        File.Delete(SettingsFile);
    }

    public void Dispose()
    {
        DeleteSavedFiles();
        Directory.Delete(_folder, true);
    }

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Polls for up to 20 seconds and runs queued dispatcher jobs between checks, so work posted
    /// back to the UI thread can complete. The final assert fails the test on timeout.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Finds a button by its exact tooltip text. Single fails if that text changes or appears on
    /// two buttons.
    /// </summary>
    private static Button ButtonWithTip(Window window, string tip) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(ToolTip.GetTip(b), tip));

    private static void Search(MainWindow window, string folder, string keyword)
    {
        window.FolderBox.Text = folder;
        window.KeywordBox.Text = keyword;
        Click(window.SearchButton);
        // The Search button becoming enabled again is taken as the end of the search.
        WaitFor(() => window.SearchButton.IsEnabled);
    }

    [AvaloniaFact]
    public void Start_FolderBoxIsDesktopElseHome()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        Assert.Equal(
            Directory.Exists(desktop) ? desktop : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Open().FolderBox.Text);
    }

    [AvaloniaFact]
    public void Search_FillsGrid_BlankKeywordLeavesItAndErrorShowsDialog()
    {
        Workbooks.Write(Path.Combine(_folder, "a.xlsx"));
        var window = Open();

        Search(window, _folder, "apple");
        var hits = Assert.IsAssignableFrom<IReadOnlyList<ExcelTextHitDto>>(window.ResultGrid.ItemsSource);
        // The four hits are the cells A1, C1 and F1 (the formula text contains "apple") plus the
        // shape paragraph "first apple line". B1, D1 and E1 do not match.
        Assert.Equal(4, hits.Count);
        Assert.Equal("4 hits", window.HitCountText.Text);
        Assert.True(window.CopyButton.IsEnabled);

        Search(window, _folder, " ");
        // A blank keyword keeps the same result list object instead of clearing it.
        Assert.Same(hits, window.ResultGrid.ItemsSource);

        window.FolderBox.Text = Path.Combine(_folder, "missing");
        window.KeywordBox.Text = "apple";
        Click(window.SearchButton);
        // A missing folder opens an owned dialog titled Error, and the button re-enables only
        // after that dialog is closed.
        WaitFor(() => window.OwnedWindows.Count == 1);
        Assert.Equal("Error", window.OwnedWindows[0].Title);
        window.OwnedWindows[0].Close();
        WaitFor(() => window.SearchButton.IsEnabled);
    }

    [AvaloniaFact]
    public void History_NewestFirstAtMostTenAndLoadedAtStart()
    {
        var window = Open();
        // Searches k0 to k10 and then k5 again. k0 drops out as the eleventh entry, and the
        // repeated k5 moves to the front instead of appearing twice.
        for (var i = 0; i < 11; i++)
            Search(window, _folder, $"k{i}");
        Search(window, _folder, "k5");

        var expected = new[] { "k5", "k10", "k9", "k8", "k7", "k6", "k4", "k3", "k2", "k1" };
        Assert.Equal(expected, window.KeywordBox.ItemsSource!.Cast<string>());
        // A new window reads the same ordered list back from the history file.
        Assert.Equal(expected, Open().KeywordBox.ItemsSource!.Cast<string>());
    }

    [AvaloniaFact]
    public void FolderButtons_SetHomeAndDesktop()
    {
        var window = Open();

        Click(ButtonWithTip(window, "検索フォルダをホームに設定します"));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), window.FolderBox.Text);

        Click(ButtonWithTip(window, "検索フォルダをデスクトップに設定します"));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), window.FolderBox.Text);
    }

    [AvaloniaFact]
    public async Task Copy_PutsOneTabSeparatedLinePerHit()
    {
        var path = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));
        var window = Open();
        Search(window, _folder, "green");

        Click(window.CopyButton);

        // Each line holds path, sheet, address and text separated by tabs and ends with the
        // platform newline.
        Assert.Equal($"{path}\tFruit\tA1\tGreen Apple{Environment.NewLine}", await window.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    [SupportedOSPlatform("linux")]
    public void DoubleTap_OpensWorkbookWithShellProgram()
    {
        // xdg-open の代わりに、渡されたパスを書き残すスクリプトを PATH の先頭に置く
        var path = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));
        var opened = Path.Combine(_folder, "opened.txt");
        File.WriteAllText(Path.Combine(_folder, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // The shell needs read and execute permission on the script to run it.
        File.SetUnixFileMode(Path.Combine(_folder, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        // The folder is prepended with ":" as the Unix PATH separator, and the old value is
        // restored in finally so later tests see the real program.
        Environment.SetEnvironmentVariable("PATH", _folder + ":" + pathVariable);
        try
        {
            var window = Open();
            Search(window, _folder, "green");
            window.ResultGrid.SelectedIndex = 0;

            // A synthetic mouse pointer event is wrapped in a DoubleTapped event on the grid, so
            // the handler opens the selected row's file without real input.
            var pointer = new PointerEventArgs(InputElement.PointerPressedEvent, window.ResultGrid,
                new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
                new PointerPointProperties(), KeyModifiers.None);
            window.ResultGrid.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, pointer));

            // The file is opened asynchronously, so the test waits until the script has written
            // something. Trim drops the newline that echo adds.
            WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
            Assert.Equal(path, File.ReadAllText(opened).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", pathVariable);
        }
    }

    [AvaloniaFact]
    public void Settings_ApplySwapsThemeSavesItAndNextStartUsesIt()
    {
        // Lists the theme style includes currently in the application styles, so the asserts can
        // check that exactly one theme is loaded.
        static string[] ThemeIncludes() => Application.Current!.Styles.OfType<StyleInclude>()
            .Select(s => s.Source!.ToString()).Where(s => s.Contains("/Theme/")).ToArray();
        var window = Open();
        var settings = new SettingsWindow(window._settings.ThemeName);
        // ShowDialog is not awaited, so the dialog stays open while the test drives it, and it is
        // closed in finally.
        _ = settings.ShowDialog(window);
        try
        {
            settings.ThemeBox.SelectedItem = "Sakura";
            Click(settings.GetLogicalDescendants().OfType<Button>().Single());
            // The asserts below show that an unknown theme name leaves Sakura applied.
            window.ApplyTheme("Unknown");

            Assert.Equal(new[] { "avares://XlsxSearch/Theme/ThemeSakura.axaml" }, ThemeIncludes());
            Assert.Equal(Color.Parse("#FFE4EC"), ((ISolidColorBrush)window.Background!).Color);
            Assert.Contains("\"Sakura\"", File.ReadAllText(SettingsFile));

            // ApplyTheme alone does not change the saved setting, so a newly opened window loads
            // Sakura from the settings file again.
            window.ApplyTheme("Standard");
            Open();
            Assert.Equal(new[] { "avares://XlsxSearch/Theme/ThemeSakura.axaml" }, ThemeIncludes());
        }
        finally
        {
            settings.Close();
            // The theme is application-wide, so it is reset to Standard for the tests that follow.
            window.ApplyTheme("Standard");
        }
    }
}
