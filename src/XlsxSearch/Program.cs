/*
 * Starts the program either as a command-line run or as an Avalonia desktop window, depending on
 * what CliRunner.IsCliMode reports for the arguments.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Text.Json;

namespace XlsxSearch;

public class AppSettings
{
    public string ThemeName { get; set; } = "Standard";
}

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // In command-line mode the process exits with CliRunner.Run's return value, so the desktop
        // app is never built or started.
        if (CliRunner.IsCliMode(args))
            Environment.Exit(CliRunner.Run(args));

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

internal enum ExitCode
{
    Success = 0,
    InvalidArguments = 1,
    RuntimeError = 2,
    FolderNotFound = 3
}
