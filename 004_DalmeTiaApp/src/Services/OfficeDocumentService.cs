/*
 * Writes a new Office file as a zip package built from fixed XML strings. Parts lists each entry
 * name and its content for the chosen kind, and Create streams them into the archive one at a
 * time, each behind the same XML declaration. ContentTypes and Rels build the bookkeeping parts,
 * and the relationship ids that Rels hands out are the ones the main parts refer to, so the order
 * of its arguments is part of the format. The presentation parts share namespace declarations and
 * an empty shape tree, and Theme supplies the theme that they link to.
 */
using System.IO.Compression;
using System.Text;

namespace DalmeTia.App.Services;

/// <summary>
/// 新建空白 Office 文档：按 Office Open XML 写出最小的合法包（.docx 一个空段落，.xlsx 一张空表，
/// .pptx 一个母版、一个版式、没有幻灯片）。目标已存在时抛出 <see cref="IOException"/>。
/// </summary>
public static class OfficeDocumentService
{
    /// <summary>
    /// Any value other than Word or Excel falls into the last switch arm and is written as a
    /// presentation.
    /// </summary>
    public enum OfficeKind
    {
        Word,
        Excel,
        PowerPoint,
    }

    private const string RelationshipsNs = "http://schemas.openxmlformats.org/package/2006/relationships";
    private const string OfficeRelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string PresentationNs = "http://schemas.openxmlformats.org/presentationml/2006/main";

    /// <summary>在 <paramref name="folder"/> 下新建 <paramref name="fileName"/>，返回完整路径。</summary>
    public static string Create(string folder, string fileName, OfficeKind kind)
    {
        var path = Path.Combine(folder, fileName);
        // CreateNew refuses an existing file, so the call fails before anything is written instead
        // of overwriting it.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        foreach (var (name, content) in Parts(kind))
        {
            // Disposing the writer at the end of each pass closes the entry stream before the next
            // CreateEntry, which a zip in Create mode requires, since it writes one entry at a
            // time. UTF8Encoding(false) writes no byte order mark, which matches the declared
            // UTF-8.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n");
            writer.Write(content);
        }

        return path;
    }

    /// <summary>
    /// Each arm lists [Content_Types].xml first, then the package relationships, then the parts.
    /// Each main part gets an Override whose name has a leading slash, while the zip entry name has
    /// none.
    /// </summary>
    private static IEnumerable<(string Name, string Content)> Parts(OfficeKind kind) => kind switch
    {
        OfficeKind.Word =>
        [
            ContentTypes(("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml")),
            ("_rels/.rels", Rels(("officeDocument", "word/document.xml"))),
            ("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p/></w:body></w:document>"),
        ],
        OfficeKind.Excel =>
        [
            ContentTypes(
                ("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                ("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")),
            ("_rels/.rels", Rels(("officeDocument", "xl/workbook.xml"))),
            ("xl/workbook.xml", $"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"{OfficeRelNs}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels(("worksheet", "worksheets/sheet1.xml"))),
            ("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData/></worksheet>"),
        ],
        _ =>
        [
            ContentTypes(
                ("/ppt/presentation.xml", "application/vnd.openxmlformats-officedocument.presentationml.presentation.main+xml"),
                ("/ppt/slideMasters/slideMaster1.xml", "application/vnd.openxmlformats-officedocument.presentationml.slideMaster+xml"),
                ("/ppt/slideLayouts/slideLayout1.xml", "application/vnd.openxmlformats-officedocument.presentationml.slideLayout+xml"),
                ("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml")),
            ("_rels/.rels", Rels(("officeDocument", "ppt/presentation.xml"))),
            ("ppt/presentation.xml", $"<p:presentation {PresentationNamespaces}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", Rels(("slideMaster", "slideMasters/slideMaster1.xml"), ("theme", "theme/theme1.xml"))),
            ("ppt/slideMasters/slideMaster1.xml", $"<p:sldMaster {PresentationNamespaces}>{EmptyShapeTree}<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/><p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>"),
            ("ppt/slideMasters/_rels/slideMaster1.xml.rels", Rels(("slideLayout", "../slideLayouts/slideLayout1.xml"), ("theme", "../theme/theme1.xml"))),
            ("ppt/slideLayouts/slideLayout1.xml", $"<p:sldLayout {PresentationNamespaces}>{EmptyShapeTree}<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>"),
            ("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Rels(("slideMaster", "../slideMasters/slideMaster1.xml"))),
            ("ppt/theme/theme1.xml", Theme()),
        ],
    };

    /// <summary>
    /// Declares the a, r and p prefixes, so presentation, master and layout can all use r:id
    /// attributes and DrawingML elements.
    /// </summary>
    private static readonly string PresentationNamespaces = $"xmlns:a=\"{DrawingNs}\" xmlns:r=\"{OfficeRelNs}\" xmlns:p=\"{PresentationNs}\"";

    /// <summary>
    /// The common slide data that master and layout both need: a tree with one group shape, id 1,
    /// with an empty name and no child shapes.
    /// </summary>
    private const string EmptyShapeTree =
        "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>";

    /// <summary>
    /// Covers rels and xml files with Defaults and adds one Override per part given; the Word call,
    /// for example, yields two Defaults and a single Override for /word/document.xml.
    /// </summary>
    private static (string, string) ContentTypes(params (string Part, string Type)[] overrides) =>
        ("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + string.Concat(overrides.Select(o => $"<Override PartName=\"{o.Part}\" ContentType=\"{o.Type}\"/>"))
            + "</Types>");

    /// <summary>
    /// Ids follow the argument order from rId1, and the type is appended to the relationships
    /// namespace. The presentation rels (slideMaster, theme) give rId1 to the master and rId2 to
    /// the theme, and sldMasterId points at rId1; swapping the arguments would point it at the
    /// theme.
    /// </summary>
    private static string Rels(params (string Type, string Target)[] relationships) =>
        $"<Relationships xmlns=\"{RelationshipsNs}\">"
        + string.Concat(relationships.Select((r, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{OfficeRelNs}/{r.Type}\" Target=\"{r.Target}\"/>"))
        + "</Relationships>";

    /// <summary>主题必须给全 12 种配色、主次字体与各三种填充、线条、效果、背景样式。</summary>
    private static string Theme()
    {
        // Rgb wraps a fixed sRGB value in a named scheme colour, and Three emits one fragment
        // three times to fill a style list.
        static string Rgb(string name, string value) => $"<a:{name}><a:srgbClr val=\"{value}\"/></a:{name}>";
        static string Three(string item) => item + item + item;
        // phClr is the placeholder colour, so every fill and line takes the colour that the
        // element using the style supplies.
        const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        return $"<a:theme xmlns:a=\"{DrawingNs}\" name=\"Office\"><a:themeElements>"
            + "<a:clrScheme name=\"Office\">"
            + "<a:dk1><a:sysClr val=\"windowText\" lastClr=\"000000\"/></a:dk1><a:lt1><a:sysClr val=\"window\" lastClr=\"FFFFFF\"/></a:lt1>"
            + Rgb("dk2", "44546A") + Rgb("lt2", "E7E6E6") + Rgb("accent1", "4472C4") + Rgb("accent2", "ED7D31")
            + Rgb("accent3", "A5A5A5") + Rgb("accent4", "FFC000") + Rgb("accent5", "5B9BD5") + Rgb("accent6", "70AD47")
            + Rgb("hlink", "0563C1") + Rgb("folHlink", "954F72")
            + "</a:clrScheme>"
            + "<a:fontScheme name=\"Office\">"
            + "<a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>"
            + "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont>"
            + "</a:fontScheme>"
            + "<a:fmtScheme name=\"Office\">"
            + "<a:fillStyleLst>" + Three(fill) + "</a:fillStyleLst>"
            + "<a:lnStyleLst>" + Three("<a:ln w=\"6350\">" + fill + "</a:ln>") + "</a:lnStyleLst>"
            + "<a:effectStyleLst>" + Three("<a:effectStyle><a:effectLst/></a:effectStyle>") + "</a:effectStyleLst>"
            + "<a:bgFillStyleLst>" + Three(fill) + "</a:bgFillStyleLst>"
            + "</a:fmtScheme></a:themeElements></a:theme>";
    }
}
