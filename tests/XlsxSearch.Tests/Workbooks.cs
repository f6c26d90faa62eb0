/*
 * Builds a minimal workbook by writing each XML part straight into a zip archive: content types,
 * package and workbook relationships, one worksheet, a shared string table and a drawing with one
 * shape. Relationship ids are numbered in the order the pairs are passed, and the workbook, sheet
 * and drawing XML refer to those ids. Reordering a Rels call therefore breaks the links between
 * parts.
 */
using System.IO.Compression;

namespace XlsxSearch.Tests;

/// <summary>
/// テスト用のブックを zip の各パートから作る（バイナリの固定データを持たないため）。
/// シート "Fruit": A1 共有文字列 "Green Apple"、B1 共有文字列 "banana"、C1 インライン文字列 "APPLE pie"、
/// D1 数値 42、E1 真偽値 TRUE、F1 数式 CONCAT("apple",A1)、図形 "Note Box" の段落 "first apple line" と "no match"。
/// </summary>
internal static class Workbooks
{
    /// <summary>
    /// Base of every relationship type, and each type name is appended after a slash.
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Prefix shared by the Office content types in the overrides below.
    /// </summary>
    private const string Ct = "application/vnd.openxmlformats-officedocument.";

    public static string NewFolder()
    {
        // A GUID name keeps folders from different tests and runs apart. Callers delete the folder
        // themselves.
        var folder = Path.Combine(Path.GetTempPath(), "xlsxsearch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string path)
    {
        // Creates missing subfolders such as "sub" for nested paths. ZipFile.Open in Create mode
        // throws if the file already exists, so each path is written only once.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Part(string name, string xml)
        {
            // Each entry's stream is disposed before the next entry is created, because an archive
            // in Create mode allows only one open entry at a time.
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(xml);
        }
        // Ids are 1-based positions, so in workbook.xml.rels the worksheet gets rId1 (matching
        // r:id in workbook.xml) and sharedStrings gets rId2.
        string Rels(params (string Type, string Target)[] rels) =>
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(rels.Select((r, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{Rel}/{r.Type}\" Target=\"{r.Target}\"/>"))
            + "</Relationships>";

        Part("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + $"<Override PartName=\"/xl/workbook.xml\" ContentType=\"{Ct}spreadsheetml.sheet.main+xml\"/>"
            + $"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{Ct}spreadsheetml.worksheet+xml\"/>"
            + $"<Override PartName=\"/xl/sharedStrings.xml\" ContentType=\"{Ct}spreadsheetml.sharedStrings+xml\"/>"
            + $"<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"{Ct}drawing+xml\"/></Types>");
        Part("_rels/.rels", Rels(("officeDocument", "xl/workbook.xml")));
        Part("xl/workbook.xml",
            $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"Fruit\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Part("xl/_rels/workbook.xml.rels", Rels(("worksheet", "worksheets/sheet1.xml"), ("sharedStrings", "sharedStrings.xml")));
        // "Green Apple" is index 0 and "banana" is index 1. A1 and B1 point at them through those
        // numbers in their v elements.
        Part("xl/sharedStrings.xml",
            "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Green Apple</t></si><si><t>banana</t></si></sst>");
        // F1 carries both a formula and a cached value. The drawing element's rId1 is resolved
        // through sheet1.xml.rels, not through the workbook relationships.
        Part("xl/worksheets/sheet1.xml",
            $"<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{Rel}\"><sheetData><row r=\"1\">"
            + "<c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c><c r=\"C1\" t=\"inlineStr\"><is><t>APPLE pie</t></is></c>"
            + "<c r=\"D1\"><v>42</v></c><c r=\"E1\" t=\"b\"><v>1</v></c><c r=\"F1\"><f>CONCAT(\"apple\",A1)</f><v>appleGreen Apple</v></c>"
            + "</row></sheetData><drawing r:id=\"rId1\"/></worksheet>");
        Part("xl/worksheets/_rels/sheet1.xml.rels", Rels(("drawing", "../drawings/drawing1.xml")));
        // The anchor spans zero-based columns 0 to 3 and rows 2 to 5. The shape's name comes from
        // cNvPr, and each a:p is a separate paragraph for searching.
        Part("xl/drawings/drawing1.xml",
            "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">"
            + "<xdr:twoCellAnchor><xdr:from><xdr:col>0</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>2</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
            + "<xdr:to><xdr:col>3</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>5</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
            + "<xdr:sp><xdr:nvSpPr><xdr:cNvPr id=\"2\" name=\"Note Box\"/><xdr:cNvSpPr/></xdr:nvSpPr><xdr:spPr/><xdr:txBody><a:bodyPr/>"
            + "<a:p><a:r><a:t>first apple line</a:t></a:r></a:p><a:p><a:r><a:t>no match</a:t></a:r></a:p></xdr:txBody></xdr:sp><xdr:clientData/></xdr:twoCellAnchor></xdr:wsDr>");
        return path;
    }
}
