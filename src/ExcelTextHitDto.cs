/// <summary>
/// Excelの値の由来（セル/図形）
/// </summary>
public enum ExcelTextSource
{
    /// <summary>Excel worksheet cell</summary>
    Cell,

    /// <summary>Worksheet drawing shape</summary>
    Shape
}

/// <summary>
/// Error rows leave Source, Text and location null; SheetName is set only for sheet failures.
/// </summary>
public sealed record ExcelTextHitDto(
    string FilePath,
    string? SheetName,
    string? Text,
    ExcelTextSource? Source,
    string? CellAddress,
    string? ShapeName,
    bool IsError,
    string? ErrorMessage
);
