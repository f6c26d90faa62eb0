/*
 * Searches .xlsx and .xlsm workbooks, either one file or a whole folder tree, for a keyword found
 * as a case-insensitive substring of cell text or of shape text paragraphs, and returns one
 * ExcelTextHitDto per hit. SearchExcelFolder filters files by extension, applies a ZIP-structure
 * check, and calls SearchExcelFile for each file. That method opens the workbook read-only and
 * runs SearchCells and then SearchShapes for each sheet, with both appending to one shared results
 * list. Failures become IsError entries at file or sheet level instead of propagating, so one
 * broken file or sheet does not stop the rest. GetCellText reads stored XML values and evaluates
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

public static class XlsxTextSearchService
{
    /// <summary>
    /// Compared ignoring case, so Report.XLSX qualifies; other formats such as .xls are never
    /// opened.
    /// </summary>
    private static readonly HashSet<string> TargetExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx", ".xlsm"
        };

    public static IReadOnlyList<ExcelTextHitDto> SearchExcelFolder(
        string folderPath,
        string keyword)
    {
        var results = new List<ExcelTextHitDto>();

        // Recursive and lazy: files are filtered as they are enumerated, and an enumeration
        // exception is not caught in this method, so it propagates to the caller.
        var files = Directory.EnumerateFiles(
                folderPath,
                "*.*",
                SearchOption.AllDirectories)
            .Where(f => TargetExtensions.Contains(Path.GetExtension(f)));

        foreach (var file in files)
        {
            // A file that fails the ZIP check becomes a skip entry and is never handed to the Open
            // XML SDK.
            if (!IsValidXlsx(file))
            {
                results.Add(new ExcelTextHitDto(
                    FilePath: file,
                    SheetName: null,
                    Text: null,
                    Source: null,
                    CellAddress: null,
                    ShapeName: null,
                    IsError: true,
                    ErrorMessage: $"[SKIP] Invalid xlsx format: {file}"
                ));
                continue;
            }

            try
            {
                // Exceptions from opening the package, or from a missing WorkbookPart, are caught
                // here; per-sheet failures have already become entries inside SearchExcelFile.
                results.AddRange(SearchExcelFile(file, keyword));
            }
            catch (Exception ex)
            {
                results.Add(new ExcelTextHitDto(
                    FilePath: file,
                    SheetName: null,
                    Text: null,
                    Source: null,
                    CellAddress: null,
                    ShapeName: null,
                    IsError: true,
                    ErrorMessage: ex.Message
                ));
            }
        }

        return results;
    }

    public static IReadOnlyList<ExcelTextHitDto> SearchExcelFile(
        string excelPath,
        string keyword)
    {
        var results = new List<ExcelTextHitDto>();

        // Opened read-only; the using disposes the package when the method returns, after every
        // hit has been copied into plain strings.
        using var document =
            SpreadsheetDocument.Open(excelPath, false);

        var workbookPart =
            document.WorkbookPart ??
            throw new InvalidOperationException(
                "WorkbookPart not found.");

        // A workbook with no Sheets element gives an empty result, not an error.
        var sheets =
            workbookPart.Workbook?.Sheets?.OfType<Sheet>()
            ?? Enumerable.Empty<Sheet>();

        foreach (var sheet in sheets)
        {
            try
            {
                // The cast throws when the sheet's part is not a WorksheetPart, as with a chart
                // sheet, and the catch below turns that into an error entry carrying the sheet
                // name.
                var worksheetPart =
                    (WorksheetPart)workbookPart.GetPartById(sheet.Id!);

                var sheetName = sheet.Name?.Value;
                // A nameless sheet is skipped without an entry, but only after the part lookup, so
                // a failing lookup is still reported.
                if (sheetName == null)
                    continue;

                // Cells are searched before shapes, so within one sheet all cell hits come before
                // the shape hits.
                SearchCells(
                    workbookPart,
                    worksheetPart,
                    excelPath,
                    sheetName,
                    keyword,
                    results);

                SearchShapes(
                    worksheetPart,
                    excelPath,
                    sheetName,
                    keyword,
                    results);
            }
            catch (Exception ex)
            {
                results.Add(new ExcelTextHitDto(
                    FilePath: excelPath,
                    SheetName: sheet.Name?.Value,
                    Text: null,
                    Source: null,
                    CellAddress: null,
                    ShapeName: null,
                    IsError: true,
                    ErrorMessage: ex.Message
                ));
            }
        }

        return results;
    }

    // -------------------------------------------------
    // Cell search
    // -------------------------------------------------
    private static void SearchCells(
        WorkbookPart workbookPart,
        WorksheetPart worksheetPart,
        string fileName,
        string sheetName,
        string keyword,
        List<ExcelTextHitDto> results)
    {
        // Only the first SheetData is used. Rows and cells are visited in XML order, so hits
        // follow the stored order, e.g. A1, B1, A2.
        var sheetData =
            worksheetPart.Worksheet?
                .Elements<SheetData>()
                .FirstOrDefault();

        if (sheetData == null)
            return;

        foreach (var row in sheetData.Elements<Row>())
        {
            foreach (var cell in row.Elements<Cell>())
            {
                string text = GetCellText(
                    cell,
                    workbookPart);

                // Matches against whatever GetCellText returns, so a formula cell matches on its
                // formula: the keyword sum hits a cell holding SUM(A1:A3). An empty keyword would
                // match any non-empty text.
                if (!string.IsNullOrEmpty(text) &&
                    text.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // CellAddress is null when the cell has no r attribute.
                    results.Add(new ExcelTextHitDto(
                        FilePath: fileName,
                        SheetName: sheetName,
                        Text: text,
                        Source: ExcelTextSource.Cell,
                        CellAddress: cell.CellReference?.Value,
                        ShapeName: null,
                        IsError: false,
                        ErrorMessage: null
                    ));
                }
            }
        }
    }

    // -------------------------------------------------
    // Shape search (Charts excluded)
    // -------------------------------------------------
    private static void SearchShapes(
        WorksheetPart worksheetPart,
        string fileName,
        string sheetName,
        string keyword,
        List<ExcelTextHitDto> results)
    {
        // A sheet with no drawing part, or with no worksheet drawing, adds no shape hits.
        var drawingsPart = worksheetPart.DrawingsPart;
        if (drawingsPart == null)
            return;

        var wsDr =
            drawingsPart.WorksheetDrawing;

        if (wsDr == null)
            return;

        // Picture / AlternateContent / GroupShape etc. are NOT descendants
        // of Shape, so Charts are naturally excluded.
        foreach (var shape in wsDr.Descendants<Shape>())
        {
            // Descendants walks every depth, so shapes nested inside group shapes are visited too.
            // Shapes without a text body are skipped.
            var textBody = shape.TextBody;
            if (textBody == null)
                continue;

            // Taken from the non-visual drawing properties and may be null.
            var shapeName =
                shape.NonVisualShapeProperties?
                    .NonVisualDrawingProperties?
                    .Name;

            // Each paragraph is matched and reported separately, so a shape with two matching
            // paragraphs gives two hits. InnerText joins the paragraph's runs with no separator.
            foreach (var p in textBody.Elements<A.Paragraph>())
            {
                string text = p.InnerText;
                if (string.IsNullOrEmpty(text))
                    continue;

                if (text.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new ExcelTextHitDto(
                        FilePath: fileName,
                        SheetName: sheetName,
                        Text: text,
                        Source: ExcelTextSource.Shape,
                        CellAddress: null,
                        ShapeName: shapeName,
                        IsError: false,
                        ErrorMessage: null
                    ));
                }
            }
        }
    }

    // -------------------------------------------------
    // xlsx validation
    // -------------------------------------------------
    private static bool IsValidXlsx(string path)
    {
        // Treats a file as a workbook package only when it opens as a ZIP containing both a
        // [Content_Types].xml entry and at least one entry under xl/, with names compared
        // case-sensitively. Any exception, such as a locked file or a non-ZIP file named .xlsx,
        // returns false. A file that passes is opened a second time by SearchExcelFile.
        try
        {
            using var fs = File.OpenRead(path);
            using var zip = new System.IO.Compression.ZipArchive(
                fs,
                System.IO.Compression.ZipArchiveMode.Read);

            return zip.Entries.Any(e =>
                       e.FullName == "[Content_Types].xml")
                   && zip.Entries.Any(e =>
                       e.FullName.StartsWith("xl/"));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the cell's stored text by checking, in order, for a formula, then for any value,
    /// then the data type. Nothing is calculated, and a missing piece gives an empty string rather
    /// than an exception.
    /// </summary>
    private static string GetCellText(
        Cell? cell,
        WorkbookPart workbookPart)
    {
        if (cell is null)
            return string.Empty;

        // Formula
        if (cell.CellFormula != null)
        {
            // Formula cells return the formula text, e.g. SUM(A1:A3), not their cached result,
            // because this check comes before the value is read.
            return cell.CellFormula.Text ?? string.Empty;
        }

        // No value
        if (cell.CellValue == null
            && cell.InlineString == null)
        {
            return string.Empty;
        }

        // Untyped value (usually numeric)
        if (cell.DataType == null)
        {
            // Returns the raw stored value, e.g. 3.5. Dates come back as their serial number,
            // since number formats are not applied.
            return cell.CellValue?.Text ?? string.Empty;
        }

        var dataType = cell.DataType.Value;

        // SharedString
        if (dataType == CellValues.SharedString)
        {
            var sst = workbookPart.SharedStringTablePart;
            if (sst == null)
                return string.Empty;

            // The value is a zero-based index into the shared string table. A non-numeric or
            // out-of-range index gives an empty string, and InnerText joins the rich-text runs of
            // the item.
            if (int.TryParse(cell.CellValue?.Text, out int id))
            {
                var item =
                    sst.SharedStringTable?
                        .ElementAtOrDefault(id);

                return item?.InnerText ?? string.Empty;
            }

            return string.Empty;
        }

        // InlineString
        if (dataType == CellValues.InlineString)
        {
            return cell.InlineString?
                       .Text?
                       .Text
                   ?? string.Empty;
        }

        // Boolean cell
        if (dataType == CellValues.Boolean)
        {
            // Only a stored 1 gives TRUE; 0, any other text or a missing value gives FALSE.
            return cell.CellValue?.Text == "1"
                ? "TRUE"
                : "FALSE";
        }

        // Number / Date / Error / Str
        return cell.CellValue?.Text ?? string.Empty;
    }
}
