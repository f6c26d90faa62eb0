/*
 * Runs the folder search from the command line. IsCliMode detects the flag. Run checks the folder
 * and keyword, calls XlsxTextSearchService.SearchExcelFolder once, and prints the returned hits
 * grouped under one header per file. Bad arguments, a missing folder and an exception escaping the
 * search each return a different ExitCode value as the process exit code.
 */
using System;
using System.IO;
using System.Linq;

namespace XlsxSearch
{
    internal static class CliRunner
    {
        /// <summary>
        /// True when any argument at any position equals --cli ignoring case, so --CLI also
        /// switches to command-line mode.
        /// </summary>
        public static bool IsCliMode(string[] args)
        {
            return args.Any(a =>
                string.Equals(
                    a,
                    "--cli",
                    StringComparison.OrdinalIgnoreCase));
        }

        public static int Run(string[] args)
        {
            // Arguments are read by position: args[0] is not read here, args[1] is the folder and
            // args[2] the keyword. Fewer than three arguments prints usage instead.
            if (args.Length < 3)
            {
                PrintUsage();
                return (int)ExitCode.InvalidArguments;
            }

            var folder = args[1];
            var keyword = args[2];

            // Rejects null, empty or whitespace-only keywords, since an empty keyword would match
            // every non-empty text in the search.
            if (string.IsNullOrWhiteSpace(keyword))
            {
                Console.Error.WriteLine(
                    "Keyword must not be empty.");
                return (int)ExitCode.InvalidArguments;
            }

            if (!Directory.Exists(folder))
            {
                Console.Error.WriteLine(
                    $"Folder not found: {folder}");
                return (int)ExitCode.FolderNotFound;
            }

            try
            {
                var results =
                    XlsxTextSearchService
                        .SearchExcelFolder(
                            folder,
                            keyword);

                // Holds the file whose header was printed last. The service returns each file's
                // entries next to each other, so each file gets one header, and files with no hits
                // and no errors print nothing.
                string? currentFile = null;

                foreach (var r in results)
                {
                    if (!string.Equals(
                            currentFile,
                            r.FilePath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        currentFile = r.FilePath;

                        Console.WriteLine();
                        Console.WriteLine(
                            $"=== {currentFile} ===");
                    }

                    // Error entries carry no source or text, so only their message is printed.
                    if (r.IsError)
                    {
                        Console.WriteLine(
                            $"  [ERROR] {r.ErrorMessage}");
                        continue;
                    }

                    switch (r.Source)
                    {
                        case ExcelTextSource.Cell:
                            Console.WriteLine(
                                $"  {r.SheetName} | Cell  | {r.CellAddress} | {r.Text}");
                            break;

                        case ExcelTextSource.Shape:
                            Console.WriteLine(
                                $"  {r.SheetName} | Shape | {r.ShapeName} | {r.Text}");
                            break;

                        // Reached only for Source values other than Cell and Shape; error entries
                        // with a null Source have already continued above.
                        default:
                            Console.WriteLine(
                                $"  {r.SheetName} | {r.Source} | {r.Text}");
                            break;
                    }
                }

                return (int)ExitCode.Success;
            }
            catch (Exception ex)
            {
                // Anything the service does not turn into an entry ends the run with RuntimeError,
                // such as an access exception thrown while the directory tree is enumerated.
                Console.Error.WriteLine(
                    $"Fatal error: {ex.Message}");
                return (int)ExitCode.RuntimeError;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine(
                "  XlsxSearch --cli <folder> <keyword>");
        }
    }
}
