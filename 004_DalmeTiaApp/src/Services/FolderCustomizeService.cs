/*
 * Stores a folder's icon and comment as keys of the [.ShellClassInfo] section in its desktop.ini,
 * and reads the comment back. Every write goes through SetValue, which rewrites the whole file,
 * marks it hidden and system and sets the folder read-only; Reset undoes both. FindValue and
 * SetValue find the section the same way, trimmed and case-insensitive, so what one writes the
 * other reads.
 */
using System.Text;

namespace DalmeTia.App.Services;

/// <summary>
/// 文件夹自定义：写入文件夹内 desktop.ini 的 [.ShellClassInfo] 节（IconResource 图标、InfoTip 备注），
/// 并给文件夹加只读属性，外壳才会读取它。
/// </summary>
public static class FolderCustomizeService
{
    private const string Section = "[.ShellClassInfo]";
    private const string IconKey = "IconResource";
    private const string CommentKey = "InfoTip";

    /// <summary>图标取自 .ico，或 .exe/.dll 的第一个图标。</summary>
    public static void SetIcon(string folder, string iconFile) => SetValue(folder, IconKey, iconFile + ",0");

    /// <summary>
    /// Returns null when there is no desktop.ini or no such key; "InfoTip=" with nothing after it
    /// comes back as an empty string.
    /// </summary>
    public static string? GetComment(string folder)
    {
        var path = IniPath(folder);
        return File.Exists(path) ? FindValue(File.ReadAllLines(path), CommentKey) : null;
    }

    /// <summary>空白备注即清除备注。</summary>
    public static void SetComment(string folder, string comment) =>
        SetValue(folder, CommentKey, string.IsNullOrWhiteSpace(comment) ? null : comment.Trim());

    /// <summary>删除 desktop.ini 并去掉文件夹的只读属性。</summary>
    public static void Reset(string folder)
    {
        var path = IniPath(folder);
        if (File.Exists(path))
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        var info = new DirectoryInfo(folder);
        info.Attributes &= ~FileAttributes.ReadOnly;
    }

    private static string IniPath(string folder) => Path.Combine(folder, "desktop.ini");

    /// <summary>
    /// Each line is trimmed. Any header turns inSection on or off, and the first Key= line inside
    /// the section wins. The key must be followed directly by '=', so "InfoTip = x" is not found,
    /// while "InfoTip=notes" gives "notes".
    /// </summary>
    private static string? FindValue(IEnumerable<string> lines, string key)
    {
        var inSection = false;
        foreach (var line in lines.Select(l => l.Trim()))
        {
            if (line.StartsWith('['))
            {
                inSection = string.Equals(line, Section, StringComparison.OrdinalIgnoreCase);
            }
            else if (inSection && line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                return line[(key.Length + 1)..];
            }
        }

        return null;
    }

    /// <summary>改写或删除（值为 null）节内的一个键，其余内容原样保留。</summary>
    private static void SetValue(string folder, string key, string? value)
    {
        var path = IniPath(folder);
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var sectionStart = lines.FindIndex(l => string.Equals(l.Trim(), Section, StringComparison.OrdinalIgnoreCase));
        if (sectionStart < 0)
        {
            lines.Add(Section);
            sectionStart = lines.Count - 1;
        }

        var sectionEnd = lines.FindIndex(sectionStart + 1, l => l.TrimStart().StartsWith('['));
        if (sectionEnd < 0)
        {
            sectionEnd = lines.Count;
        }

        // Walking backwards keeps the indices of lines not yet visited valid during removal, so
        // every old copy of the key is removed, not just the first.
        for (var i = sectionEnd - 1; i > sectionStart; i--)
        {
            if (lines[i].Trim().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                lines.RemoveAt(i);
            }
        }
        if (value is not null)
        {
            lines.Insert(sectionStart + 1, key + "=" + value);
        }

        if (File.Exists(path))
        {
            // Overwriting a hidden or system file fails on Windows, so the flags are dropped
            // before the rewrite and set again right after it.
            File.SetAttributes(path, FileAttributes.Normal);
        }

        // UTF-16 keeps non-ASCII comments and paths readable by the shell.
        File.WriteAllLines(path, lines, Encoding.Unicode);
        File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
        var info = new DirectoryInfo(folder);
        info.Attributes |= FileAttributes.ReadOnly;
    }
}
