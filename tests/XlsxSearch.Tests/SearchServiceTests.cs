/*
 * Checks the search service against the workbook built by Workbooks. It covers one hit per cell
 * kind and shape paragraphs reported with their shape name. It also covers a folder search that
 * recurses into subfolders, finds .xlsx and .xlsm files, skips the .txt file and reports an
 * unreadable file as an error result.
 */
namespace XlsxSearch.Tests;

public class SearchServiceTests : IDisposable
{
    private readonly string _folder = Workbooks.NewFolder();

    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData("green", "A1", "Green Apple")]                  // 共有文字列（大文字小文字を区別しない）
    [InlineData("pie", "C1", "APPLE pie")]                      // インライン文字列
    [InlineData("42", "D1", "42")]                              // 数値
    [InlineData("true", "E1", "TRUE")]                          // 真偽値
    [InlineData("concat", "F1", "CONCAT(\"apple\",A1)")]        // 数式は式の文字列
    public void SearchExcelFile_ReadsEachCellKind(string keyword, string address, string text)
    {
        var path = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));

        // Single also pins down what is searched. "green" must hit only A1, not F1, whose cached
        // value is "appleGreen Apple", so formula cells are matched on their formula text.
        var hit = Assert.Single(XlsxTextSearchService.SearchExcelFile(path, keyword));

        Assert.Equal((ExcelTextSource.Cell, "Fruit", address, text), (hit.Source, hit.SheetName, hit.CellAddress, hit.Text));
    }

    [Fact]
    public void SearchExcelFile_FindsMatchingShapeParagraphWithShapeName()
    {
        var path = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));

        // The uppercase keyword still matches, and the hit text is the one matching paragraph
        // rather than the shape's whole text.
        var hit = Assert.Single(XlsxTextSearchService.SearchExcelFile(path, "LINE"));

        Assert.Equal((ExcelTextSource.Shape, "Note Box", "first apple line"), (hit.Source, hit.ShapeName, hit.Text));
    }

    [Fact]
    public void SearchExcelFolder_SearchesSubfoldersAndReportsBrokenFiles()
    {
        var xlsx = Workbooks.Write(Path.Combine(_folder, "a.xlsx"));
        var xlsm = Workbooks.Write(Path.Combine(_folder, "sub", "b.xlsm"));
        var broken = Path.Combine(_folder, "broken.xlsx");
        File.WriteAllText(broken, "not a zip");
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "first apple line");

        var results = XlsxTextSearchService.SearchExcelFolder(_folder, "first apple");

        // Both sides are sorted by path, so result order is not tested. The matching text inside
        // notes.txt must produce no entry.
        Assert.Equal(
            new[] { (broken, true), (xlsx, false), (xlsm, false) }.OrderBy(r => r.Item1),
            results.Select(r => (r.FilePath, r.IsError)).OrderBy(r => r.Item1));
        Assert.Equal($"[SKIP] Invalid xlsx format: {broken}", results.Single(r => r.IsError).ErrorMessage);
    }
}
