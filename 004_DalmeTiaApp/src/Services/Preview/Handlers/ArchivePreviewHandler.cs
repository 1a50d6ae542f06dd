/*
 * Lists the contents of an archive file as a WPF preview, with a title and summary header above a
 * four-column grid of entries. CanHandle accepts only files whose lowercased extension is in the
 * list, plus names ending in ".tar.gz". CreatePreviewAsync reads entries in one of two ways: .tgz
 * and .tar.gz files go through a GZipStream and a TarReader, and every other format goes through
 * SharpCompress. Both ways fill the same entry list, running size total, shown count and
 * truncation flag. Those values then become grid rows and the footer summary.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Services.Preview.Handlers;

/// <summary>
/// 压缩包预览：列出归档内部文件（SharpCompress 支持 zip / jar / apk / rar / 7z / tar / gz）。
/// 最多展示前 3000 项，解压后总大小仍统计全部条目。
/// </summary>
public sealed class ArchivePreviewHandler : IPreviewHandler
{
    // 最多展示的条数
    private const int MaxEntries = 3000;

    /// <summary>
    /// CanHandle compares these entries against the lowercased result of Path.GetExtension, so each
    /// one must be lowercase and start with a dot.
    /// </summary>
    private static readonly string[] Extensions =
    [
        ".zip", ".jar", ".war", ".nupkg", ".apk", ".appx", ".msix",
        ".rar", ".7z", ".tar", ".gz", ".gzip", ".tgz"
    ];

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public int Priority => 10;

    public bool CanHandle(string path, FileSystemItemKind kind)
    {
        // Folders and drives are always rejected here, whatever their names end with.
        if (kind != FileSystemItemKind.File) return false;
        var lowerPath = path.ToLowerInvariant();
        // 复合扩展名 .tar.gz 用 GetExtension 只能拿到 .gz，特判一下
        if (lowerPath.EndsWith(".tar.gz", StringComparison.Ordinal)) return true;
        // For example, "App.JAR" lowercases to "app.jar", and ".jar" is in the list; "x.tar.gz"
        // has already returned true above.
        return Extensions.Contains(Path.GetExtension(lowerPath));
    }

    public async Task<FrameworkElement> CreatePreviewAsync(string path, CancellationToken cancellationToken)
    {
        var root = new DockPanel { LastChildFill = true };

        var header = new StackPanel { Margin = new System.Windows.Thickness(14, 12, 14, 8) };
        var title = new TextBlock { Text = Path.GetFileName(path), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        header.Children.Add(title);

        var listView = new ListView
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new System.Windows.Thickness(0),
            Margin = new System.Windows.Thickness(8, 0, 8, 8)
        };
        var gridView = new GridView();
        gridView.Columns.Add(new GridViewColumn { Header = "名称", Width = 320, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
        gridView.Columns.Add(new GridViewColumn { Header = "类型", Width = 90, DisplayMemberBinding = new System.Windows.Data.Binding("Type") });
        gridView.Columns.Add(new GridViewColumn { Header = "大小", Width = 100, DisplayMemberBinding = new System.Windows.Data.Binding("Size") });
        gridView.Columns.Add(new GridViewColumn { Header = "压缩后", Width = 100, DisplayMemberBinding = new System.Windows.Data.Binding("Compressed") });
        listView.View = gridView;

        // This is the on-disk size of the archive, and the footer shows it as the compressed
        // total.
        var fileSize = new FileInfo(path).Length;
        var lowerPath = path.ToLowerInvariant();
        // Only these two suffixes take the tar-stream path; a plain ".gz" or ".gzip" file is
        // opened by SharpCompress.
        var isTgzStream = lowerPath.EndsWith(".tgz", StringComparison.Ordinal)
                          || lowerPath.EndsWith(".tar.gz", StringComparison.Ordinal);

        // .tgz / .tar.gz 不能用 ArchiveFactory.OpenAsyncArchive 直接打开：
        // SharpCompress 无法识别嵌套压缩（gz + tar 组合），改用 GZipStream 解压，再以 TarReader 流式逐项读取条目。
        var options = BuildReaderOptions();
        // These accumulators are shared by both reading paths. count stops rising at MaxEntries,
        // but totalLength keeps adding every entry.
        var collected = new List<CollectedEntry>();
        long totalLength = 0;
        int count = 0;
        bool truncated = false;
        ArchiveType type;
        bool encrypted;

        if (isTgzStream)
        {
            await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            await using var gzip = new GZipStream(fileStream, CompressionMode.Decompress);

            // 按顺序读取 tar 头，条目数据直接跳过（copyData: false），
            // GZipStream 无需支持 Position 设置，解压内容也不会整体留在内存中。
            await using var tarReader = new System.Formats.Tar.TarReader(gzip);

            // The tar path always reports the type as TAR and never reports encryption.
            type = ArchiveType.Tar;
            encrypted = false;

            while (await tarReader.GetNextEntryAsync(copyData: false, cancellationToken).ConfigureAwait(true) is { } tarEntry)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Global extended-attribute headers are metadata records, not files, so they add
                // nothing to the size or the count.
                if (tarEntry.EntryType == System.Formats.Tar.TarEntryType.GlobalExtendedAttributes) continue;

                // The size is added before the cap check, so the uncompressed total still covers
                // entries past the display limit.
                totalLength += tarEntry.Length;
                if (count >= MaxEntries)
                {
                    truncated = true;
                    continue;
                }

                // An entry with an empty name falls back to the archive's file name without its
                // extension.
                var name = string.IsNullOrEmpty(tarEntry.Name) ? Path.GetFileNameWithoutExtension(path) : tarEntry.Name;
                var isDirectory = tarEntry.EntryType == System.Formats.Tar.TarEntryType.Directory;
                // The gzip stream gives no per-entry compressed size, so the tar length fills both
                // size columns.
                collected.Add(new CollectedEntry(name, isDirectory, tarEntry.Length, tarEntry.Length));
                count++;
            }
        }
        else
        {
            // ConfigureAwait(true) resumes on the captured context, so the later steps that fill
            // the WPF controls created above run on their own thread.
            await using var archive = await ArchiveFactory.OpenAsyncArchive(path, options, cancellationToken).ConfigureAwait(true);

            type = archive.Type;
            encrypted = await archive.IsEncryptedAsync().ConfigureAwait(true);

            await foreach (var entry in archive.EntriesAsync.WithCancellation(cancellationToken).ConfigureAwait(true))
            {
                // The running state is passed by ref, so the helper's updates land in this
                // method's locals.
                CollectEntry(entry, path, collected, ref totalLength, ref count, ref truncated, cancellationToken);
            }
        }

        foreach (var e in collected)
        {
            listView.Items.Add(new ArchiveRow(
                e.Name,
                ResolveType(e.Name, e.IsDirectory),
                e.Size == 0 ? "—" : FormatBytes(e.Size),
                e.CompressedSize == 0 ? "—" : FormatBytes(e.CompressedSize)));
        }

        var footer = new TextBlock
        {
            FontSize = 12,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap
        };
        footer.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        // For example, this gives "ZIP · 共 12 项 · 解压后 3.5 MB · 压缩后 1.2 MB", with the encrypted and
        // truncation notes appended after it.
        var footerText = $"{FormatArchiveType(type)} · 共 {count} 项 · " +
                         $"解压后 {FormatBytes(totalLength)} · " +
                         $"压缩后 {FormatBytes(fileSize)}";
        if (encrypted)
        {
            footerText += " · 已加密";
        }
        if (truncated)
        {
            footerText += $"（仅展示前 {MaxEntries} 项）";
        }
        footer.Text = footerText;
        header.Children.Add(footer);

        // The header must be added first and docked to the top, because LastChildFill stretches
        // only the last child, the list, over the remaining space.
        DockPanel.SetDock(header, Dock.Top);

        root.Children.Add(header);
        root.Children.Add(listView);

        return root;
    }

    /// <summary>
    /// Applies the same counting and cap rule as the tar loop, but to SharpCompress entries: every
    /// entry adds to the size total, and only the first MaxEntries are kept.
    /// </summary>
    private static void CollectEntry(
        IArchiveEntry entry,
        string archivePath,
        List<CollectedEntry> collected,
        ref long totalLength,
        ref int count,
        ref bool truncated,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        totalLength += entry.Size;
        if (count >= MaxEntries)
        {
            truncated = true;
            return;
        }

        // The entry key is its path inside the archive, and an empty key gets the same fallback
        // name as in the tar path.
        var name = string.IsNullOrEmpty(entry.Key) ? Path.GetFileNameWithoutExtension(archivePath) : entry.Key;
        collected.Add(new CollectedEntry(name, entry.IsDirectory, entry.Size, entry.CompressedSize));
        count++;
    }

    private sealed record CollectedEntry(string Name, bool IsDirectory, long Size, long CompressedSize);
    private sealed record ArchiveRow(string Name, string Type, string Size, string Compressed);

    /// <summary>
    /// Code page 936 becomes the decoding for entry names that are not flagged as UTF-8.
    /// Encoding.GetEncoding throws when that code page is unavailable, for example on .NET without
    /// a registered code-pages provider, and then UTF-8 is used instead.
    /// </summary>
    private static ReaderOptions BuildReaderOptions()
    {
        Encoding defaultEncoding;
        try
        {
            // Java /Android 历史包多为 GBK，避免中文名乱码
            defaultEncoding = Encoding.GetEncoding(936);
        }
        catch
        {
            defaultEncoding = Encoding.UTF8;
        }

        return new ReaderOptions
        {
            ArchiveEncoding = new ArchiveEncoding
            {
                Default = defaultEncoding,
                UTF8 = Encoding.UTF8
            }
        };
    }

    /// <summary>
    /// Cuts the name after its last "/" or "\" before reading the extension. For example,
    /// "lib/arm64/libx.SO" gives "so", "docs/README" gives the plain file label, and any directory
    /// gives the folder label.
    /// </summary>
    private static string ResolveType(string name, bool isDirectory)
    {
        if (isDirectory) return "文件夹";
        var slashIndex = name.LastIndexOfAny(['/', '\\']);
        if (slashIndex >= 0) name = name[(slashIndex + 1)..];
        var ext = Path.GetExtension(name);
        return string.IsNullOrEmpty(ext) ? "文件" : ext.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// The listed types get fixed labels, and any other enum value is shown as its name in upper
    /// case.
    /// </summary>
    private static string FormatArchiveType(ArchiveType type)
    {
        return type switch
        {
            ArchiveType.Zip => "ZIP",
            ArchiveType.Rar => "RAR",
            ArchiveType.SevenZip => "7Z",
            ArchiveType.Tar => "TAR",
            ArchiveType.GZip => "GZIP",
            ArchiveType.Arc => "ARC",
            ArchiveType.Arj => "ARJ",
            ArchiveType.Ace => "ACE",
            ArchiveType.Lzw => "LZW",
            _ => type.ToString().ToUpperInvariant()
        };
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or reaches TB. For example, 1536 gives "1.5
    /// KB" and 1023 gives "1023 B". Values below 1024, negatives included, print the raw integer
    /// with "B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{bytes} B"
            : $"{value:0.##} {units[unitIndex]}";
    }
}
