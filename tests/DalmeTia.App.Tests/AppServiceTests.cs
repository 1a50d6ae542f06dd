/*
 * Exercises the App's services that need no WPF by calling them directly: clipboard sequence
 * linking, encoding detection on a stream, blank Office and PDF creation, desktop.ini folder
 * customization and theme key lookup. Each test instance gets a fresh temporary folder from the
 * field initializer and deletes it recursively in Dispose, so files made by the creators never
 * reach another test. The static constructor registers the code-pages provider before any test
 * runs, which the GB18030 case needs because that encoding is not built into .NET.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using DalmeTia.App.Services;
using DalmeTia.App.Services.Preview;
using DalmeTia.App.Services.Theming;

namespace DalmeTia.App.Tests;

/// <summary>The App's own rules that run without WPF: clipboard state, encodings, new documents, folder customization, themes.</summary>
public sealed class AppServiceTests : IDisposable
{
    /// <summary>
    /// A GUID suffix keeps concurrent test instances from sharing a folder; FullName is the
    /// absolute path handed to the services.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dalmetia-svc-" + Guid.NewGuid().ToString("N"))).FullName;

    static AppServiceTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Clipboard_state_is_used_only_while_linked_to_the_current_sequence()
    {
        // SetClipboard returns a token, and a snapshot is only offered after SetSequence links
        // that token to a sequence number and the query uses the same number; nothing is linked
        // yet, so sequence 0 yields nothing.
        var state = new ClipboardStateService();
        var first = state.SetClipboard(["/a"], isMove: true);
        Assert.False(state.TryGetSnapshot(0, out _, out _));

        // Linking the older token after a newer SetClipboard must not bring it back, so sequence 7
        // stays empty.
        var second = state.SetClipboard(["/b"], isMove: false);
        state.SetSequence(first, 7);
        Assert.False(state.TryGetSnapshot(7, out _, out _));

        // With the current token linked to 8, a query for 8 returns its paths and move flag, while
        // any other number such as 9 fails.
        state.SetSequence(second, 8);
        Assert.True(state.TryGetSnapshot(8, out var paths, out var isMove));
        Assert.Equal(["/b"], paths);
        Assert.False(isMove);
        Assert.False(state.TryGetSnapshot(9, out _, out _));
        // GetSnapshot hands back the stored paths without checking a sequence number.
        Assert.Equal(["/b"], state.GetSnapshot().Paths);

        // Clear drops the data and the link together, so even the matching sequence 8 fails
        // afterwards.
        state.Clear();
        Assert.False(state.HasData);
        Assert.False(state.TryGetSnapshot(8, out _, out _));
    }

    /// <summary>
    /// Each case gives the bytes, the expected WebName and where the stream must be left: past the
    /// byte order mark when there is one (3 bytes, or 2 for the UTF-16 cases), or still at 0 when
    /// the encoding is guessed from the content.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, "utf-8", 3)]
    [InlineData(new byte[] { 0xFF, 0xFE, 0x41, 0x00 }, "utf-16", 2)]
    [InlineData(new byte[] { 0xFE, 0xFF, 0x00, 0x41 }, "utf-16BE", 2)]
    [InlineData(new byte[] { 0xE4, 0xB8, 0xAD, 0x41 }, "utf-8", 0)]
    [InlineData(new byte[] { 0xD6, 0xD0, 0xCE, 0xC4 }, "GB18030", 0)]
    public void Encoding_is_read_from_the_bom_or_guessed_and_the_stream_starts_at_the_text(byte[] bytes, string expected, int position)
    {
        using var stream = new MemoryStream(bytes);
        // 1024 is the most bytes Detect may sample; every stream here is shorter.
        var encoding = EncodingDetector.Detect(stream, 1024);
        Assert.Equal(expected, encoding.WebName, ignoreCase: true);
        Assert.Equal(position, stream.Position);
    }

    [Fact]
    public void A_utf8_character_cut_by_the_sample_limit_still_reads_as_utf8()
    {
        // "ab中文" is 8 bytes in UTF-8, two ASCII bytes and two 3-byte characters, so a 4-byte
        // sample stops inside the first character; a cut trailing sequence must not count against
        // UTF-8.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("ab中文"));
        Assert.Equal("utf-8", EncodingDetector.Detect(stream, 4).WebName);
    }

    [Theory]
    [InlineData(OfficeDocumentService.OfficeKind.Word, "word/document.xml")]
    [InlineData(OfficeDocumentService.OfficeKind.Excel, "xl/workbook.xml")]
    [InlineData(OfficeDocumentService.OfficeKind.PowerPoint, "ppt/presentation.xml")]
    public void New_office_documents_are_packages_whose_parts_all_resolve(OfficeDocumentService.OfficeKind kind, string mainPart)
    {
        // The kind's enum name serves as the file name, for example "new.Word"; the returned path
        // is opened as a zip package.
        var path = OfficeDocumentService.Create(_dir, "new." + kind, kind);
        using var zip = ZipFile.OpenRead(path);
        // Every entry is parsed as XML, so a malformed part fails here; keys are the entry paths
        // inside the package.
        var parts = zip.Entries.ToDictionary(e => e.FullName, e => XDocument.Load(e.Open()));

        // Each Override in [Content_Types].xml names a part by an absolute name; trimming the
        // leading slash turns it into an entry key, and every declared part must exist.
        var overrides = parts["[Content_Types].xml"].Root!.Elements().Where(e => e.Name.LocalName == "Override")
            .Select(e => ((string)e.Attribute("PartName")!).TrimStart('/'));
        Assert.All(overrides, part => Assert.True(parts.ContainsKey(part), part));
        Assert.Contains(mainPart, parts.Keys);
        foreach (var (name, xml) in parts.Where(p => p.Key.EndsWith(".rels")))
        {
            // A relationships file sits at folder/_rels/name.rels and its targets are relative to
            // folder, so taking the directory twice strips both the file name and _rels; for the
            // root _rels/.rels the base is empty.
            var baseFolder = Path.GetDirectoryName(Path.GetDirectoryName(name))!;
            foreach (var target in xml.Root!.Elements().Select(r => (string)r.Attribute("Target")!))
            {
                // Combining under "/" lets GetFullPath fold any "../" before the slash is trimmed,
                // e.g. target styles.xml from word/_rels/document.xml.rels becomes
                // word/styles.xml.
                var resolved = Path.GetFullPath(Path.Combine("/", baseFolder, target)).TrimStart('/');
                Assert.True(parts.ContainsKey(resolved), $"{name} → {target}");
            }
        }

        // A second Create with the same name must throw IOException instead of overwriting the
        // package.
        Assert.Throws<IOException>(() => OfficeDocumentService.Create(_dir, "new." + kind, kind));
    }

    [Fact]
    public void A_new_pdf_has_one_page_and_its_cross_reference_offsets_point_at_the_objects()
    {
        // Reading as ASCII keeps string indexes equal to byte offsets, which is what the
        // cross-reference entries count in.
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(PdfDocumentService.Create(_dir, "blank.pdf")));
        Assert.StartsWith("%PDF-1.4", text);
        Assert.Contains("/Count 1", text);

        // "startxref\n" is 10 characters, so the slice starts at the number on the next line, the
        // byte offset of the xref keyword.
        var startXref = int.Parse(text[(text.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0]);
        Assert.StartsWith("xref", text[startXref..]);
        // Skipping the xref line, the subsection header and the free entry for object 0 leaves the
        // entries for objects 1 to 3, each beginning with a 10-digit offset.
        var entries = text[startXref..].Split('\n').Skip(3).Take(3).Select(line => int.Parse(line[..10])).ToList();
        for (var i = 0; i < entries.Count; i++)
        {
            // Entry i must point exactly at the header of object i + 1.
            Assert.StartsWith($"{i + 1} 0 obj", text[entries[i]..]);
        }
    }

    [Fact]
    public void Folder_comment_and_icon_live_in_desktop_ini_and_reset_removes_them()
    {
        var ini = Path.Combine(_dir, "desktop.ini");
        // The existing file holds an old InfoTip and an unrelated section, so the test can see
        // that the setters replace their own keys and keep everything else.
        File.WriteAllLines(ini, ["[.ShellClassInfo]", "InfoTip=old", "[ViewState]", "Mode=1"]);

        FolderCustomizeService.SetComment(_dir, " 项目资料 ");
        FolderCustomizeService.SetIcon(_dir, @"C:\icons\folder.ico");
        // The comment comes back without the spaces it was written with.
        Assert.Equal("项目资料", FolderCustomizeService.GetComment(_dir));
        var lines = File.ReadAllLines(ini);
        // A single InfoTip line shows the old value was replaced, not kept beside the new one.
        Assert.Single(lines, l => l.StartsWith("InfoTip="));
        // The icon is stored with a ",0" index suffix after the path.
        Assert.Contains(@"IconResource=C:\icons\folder.ico,0", lines);
        Assert.Contains("Mode=1", lines);

        // A whitespace-only comment removes the entry, so GetComment returns null.
        FolderCustomizeService.SetComment(_dir, "  ");
        Assert.Null(FolderCustomizeService.GetComment(_dir));

        // Reset deletes desktop.ini outright, unrelated ViewState section included.
        FolderCustomizeService.Reset(_dir);
        Assert.False(File.Exists(ini));
    }

    [Fact]
    public void Theme_keys_from_a_session_resolve_and_unknown_ones_fall_back()
    {
        Assert.Equal(AppTheme.Autumn, ThemeDefinition.FromKey("autumn").Theme);
        // An unknown key or null falls back to the first entry of All.
        Assert.Equal(ThemeDefinition.All[0], ThemeDefinition.FromKey("no-such-theme"));
        Assert.Equal(ThemeDefinition.All[0], ThemeDefinition.FromKey(null));
        // Every theme's Key must lead back to that same theme, which fails if two themes share a
        // key.
        Assert.All(Enum.GetValues<AppTheme>(), theme => Assert.Equal(theme, ThemeDefinition.FromKey(ThemeDefinition.From(theme).Key).Theme));
    }
}
