/*
 * Turns the bytes of an .xlsx workbook into a text grid of its first worksheet. Read opens the
 * package as a zip and loads the shared strings and the date style indexes once. It finds the
 * first sheet through workbook.xml and its relationships file, then places each cell at the column
 * its reference names and renders it through Value. Trailing empty cells and rows are dropped, and
 * the result records the widest row and whether the row limit cut the sheet short.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Landedex.Core;

/// <summary>An Excel (.xlsx) file reduced to its first sheet, as a grid of text, with cell dates formatted properly</summary>
public static class XlsxPreview
{
    /// <summary>
    /// Elements in the workbook, sheet, shared-string and style parts live in this namespace, so
    /// every lookup combines it with the local name.
    /// </summary>
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const int MaxColumns = 16384;

    /// <param name="xlsx">The workbook's bytes</param>
    /// <param name="maxRows">A preview, not a file viewer</param>
    public static SheetPreview Read(byte[] xlsx, int maxRows = 2000)
    {
        using var zip = new ZipArchive(new MemoryStream(xlsx), ZipArchiveMode.Read);
        // A missing sharedStrings part leaves an empty list, so every "s" cell then renders as
        // empty text.
        var shared = Load(zip, "xl/sharedStrings.xml")?.Root?.Elements(Main + "si").Select(Text).ToList() ?? new();
        var dates = DateStyles(Load(zip, "xl/styles.xml"));
        var (name, path) = FirstSheet(zip);
        var sheet = Load(zip, path) ?? throw new InvalidDataException("The Excel file has no worksheet.");
        var rows = new List<IReadOnlyList<string>>();
        var cut = false;
        foreach (var row in sheet.Descendants(Main + "row"))
        {
            // The check runs before a row is added, so the flag is set only when a row exists
            // beyond maxRows; with maxRows of zero, any row sets it.
            if (rows.Count == maxRows) { cut = true; break; }
            var cells = new List<string>();
            foreach (var c in row.Elements(Main + "c"))
            {
                // After a value for A, a cell referenced C5 gives 2, so one empty string fills B;
                // a cell with no usable reference, or one that points back before cells already
                // read, is simply appended.
                var at = Column((string?)c.Attribute("r")) ?? cells.Count;
                while (cells.Count < at) cells.Add(""); // fill a gap
                cells.Add(Value(c, shared, dates));
            }
            while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
            rows.Add(cells);
        }
        while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);
        return new(name, rows, rows.Count == 0 ? 0 : rows.Max(r => r.Count), cut);
    }

    private static (string Name, string Path) FirstSheet(ZipArchive zip)
    {
        var sheet = Load(zip, "xl/workbook.xml")?.Root?.Element(Main + "sheets")?.Elements(Main + "sheet").FirstOrDefault();
        var name = (string?)sheet?.Attribute("name") ?? "Sheet1";
        var relId = (string?)sheet?.Attribute(Rel + "id");
        var target = Load(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(PackageRel + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == relId)?.Attribute("Target")?.Value;
        // A target starting with a slash is package-absolute; others are relative to xl/, e.g.
        // worksheets/sheet2.xml becomes xl/worksheets/sheet2.xml.
        return (name, target is null ? "xl/worksheets/sheet1.xml" : target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target);
    }

    private static XDocument? Load(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        using var s = entry.Open();
        return XDocument.Load(s);
    }

    /// <summary>
    /// Rich text splits a string across several runs, so all t descendants are joined.
    /// </summary>
    private static string Text(XElement si) => string.Concat(si.Descendants(Main + "t").Select(t => t.Value));

    /// <summary>Which style indexes hold dates</summary>
    private static HashSet<int> DateStyles(XDocument? styles)
    {
        var dates = new HashSet<int>();
        var root = styles?.Root;
        if (root is null) return dates;
        // 14-22 and 45-47 are Excel's built-in date formats
        var custom = root.Element(Main + "numFmts")?.Elements(Main + "numFmt")
            .ToDictionary(f => (int?)f.Attribute("numFmtId") ?? -1,
                f => (string?)f.Attribute("formatCode") ?? "") ?? new();
        // The position of each xf within cellXfs is the style index that a cell's s attribute
        // refers to.
        var xfs = (root.Element(Main + "cellXfs")?.Elements(Main + "xf") ?? Enumerable.Empty<XElement>()).ToList();
        for (var i = 0; i < xfs.Count; i++)
        {
            var fmt = (int?)xfs[i].Attribute("numFmtId") ?? 0;
            if (fmt is (>= 14 and <= 22) or (>= 45 and <= 47)
                || (custom.TryGetValue(fmt, out var code) && IsDateFormat(code)))
                dates.Add(i);
        }
        return dates;
    }

    /// <summary>d/m/y outside quoted text and square (colour/locale) brackets means a date format</summary>
    internal static bool IsDateFormat(string code)
        => Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]", "").IndexOfAny(new[] { 'd', 'D', 'y', 'Y' }) >= 0;

    private static string Value(XElement c, List<string> shared, HashSet<int> dates)
    {
        var type = (string?)c.Attribute("t");
        var raw = c.Element(Main + "v")?.Value ?? "";
        // A number styled with a date format is a date, whatever the cell type
        if ((type is null or "n") && dates.Contains((int?)c.Attribute("s") ?? -1)
            && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 0 and < 2958466)
        {
            // Only cells with no type or type "n", a date style and a serial inside FromOADate's
            // range reach here; a fractional serial carries a time of day, so it also shows hours
            // and minutes.
            var date = DateTime.FromOADate(serial);
            return date.TimeOfDay == TimeSpan.Zero ? date.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : date.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        }
        // An out-of-range shared-string index gives empty text, and a numeric cell with no v gives
        // the empty raw value, rather than either throwing.
        return type switch
        {
            "s" => int.TryParse(raw, out var i) && i >= 0 && i < shared.Count ? shared[i] : "",
            "inlineStr" => Text(c.Element(Main + "is") ?? new XElement(Main + "is")),
            "b" => raw == "1" ? "Yes" : "No",
            "str" or "e" => raw,
            _ when decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => Number(d),
            _ => raw
        };
    }

    /// <summary>
    /// Whole numbers get separators and no decimals, e.g. 1234 gives 1,234; fractions keep at most
    /// two places, e.g. 1234.567 gives 1,234.57.
    /// </summary>
    private static string Number(decimal d)
        => d == decimal.Truncate(d) ? d.ToString("N0", CultureInfo.InvariantCulture) : d.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>The 0-based column an A1-style reference points at, or null when there is none</summary>
    internal static int? Column(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        // Letters are read in bijective base 26 up to the first non-letter, so "AB12" gives 1*26+2
        // = 28, returned as 27; a lowercase letter or a leading digit yields null.
        var n = 0;
        foreach (var ch in reference)
        {
            if (ch is < 'A' or > 'Z') break;
            n = n * 26 + (ch - 'A' + 1);
            if (n > MaxColumns) return null; // beyond XFD, the last column a sheet can have
        }
        return n == 0 ? null : n - 1;
    }
}
