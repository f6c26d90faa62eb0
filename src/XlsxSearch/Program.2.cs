using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Excelの値の由来（セル/図形）
/// </summary>
public enum ExcelTextSource
{
    Cell,
    Shape
}

namespace XlsxSearch
{
    internal enum ExitCode
    {
        /// <summary>
        /// Only zero means success; nonzero values distinguish failure kinds.
        /// </summary>
        Success = 0,
        InvalidArguments = 1,
        RuntimeError = 2,
        FolderNotFound = 3
    }
}
