/*
 * Holds one-way value converters for the file list columns; each ConvertBack throws
 * NotSupportedException. The time and name converters read settings from App.Services on every
 * conversion, and fall back to fixed defaults when the container or service is absent.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DalmeTia.App.Services.Storage;
using DalmeTia.App.Services.Theming;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DalmeTia.App.Converters;

/// <summary>详情视图的"时长"列：修改时间到现在的年龄文本（parameter 为 "Brush" 时给出对应色相的画刷）。</summary>
public sealed class FileAgeConverter : IValueConverter
{
    /// <summary>
    /// Static, so every FileAgeConverter instance shares one calculator.
    /// </summary>
    private static readonly FileAgeCalculator Calculator = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Search results carry no times; they show no age.
        if (value is not DateTime time || time == DateTime.MinValue)
        {
            // DateTime.MinValue counts as no time. The return type follows the parameter: a
            // transparent brush for "Brush", otherwise empty text.
            return parameter as string == "Brush" ? Brushes.Transparent : string.Empty;
        }

        var age = Calculator.Calculate(time);
        if (parameter as string != "Brush")
        {
            return age.Text;
        }

        // The brush is frozen so it is immutable and can be shared and read from other threads.
        var brush = new SolidColorBrush(HslColor.ToColor(age.Hue, age.Saturation, age.Lightness));
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>标签颜色的色块画刷；无标签为透明。</summary>
public sealed class TagColorBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Scans TagColors in order and returns a brush parsed from the hex string of the first
        // entry whose color equals the value. A null parse result, or no matching entry, gives
        // transparent.
        foreach (var (color, _, hex) in BrowserViewModel.TagColors)
        {
            if (value is FileTagColor tag && tag == color)
            {
                return new BrushConverter().ConvertFromString(hex) ?? Brushes.Transparent;
            }
        }

        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>"大小"列：文件为 Size，文件夹为计算过的 FolderSizeText（值依次为 Size、FolderSizeText、IsFolder）。</summary>
public sealed class FileSizeTextConverter : IMultiValueConverter
{
    /// <summary>
    /// The list patterns match only arrays of exactly three values. Folders are tested first, so a
    /// folder with no computed text shows empty rather than its Size. Otherwise a boxed long is
    /// formatted, and anything else shows empty.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values switch
    {
        [_, var folderSize, true] => folderSize as string ?? string.Empty,
        [long size, _, _] => BrowserViewModel.FormatByteSize(size),
        _ => string.Empty,
    };

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>修改时间按设置里的日期与时间格式显示。</summary>
public sealed class FileTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime time || time == DateTime.MinValue)
        {
            return string.Empty;
        }

        // App.Services can be null before startup assigns it; then the fixed default format is
        // used.
        var storage = App.Services?.GetService<IStorageManager>();
        var format = storage is null ? "yyyy-MM-dd HH:mm" : storage.DateFormat + " " + storage.TimeFormat;
        // A user-entered date or time format that .NET rejects throws FormatException, and the
        // fixed format is used instead.
        try
        {
            return time.ToString(format, culture);
        }
        catch (FormatException)
        {
            return time.ToString("yyyy-MM-dd HH:mm", culture);
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>名称：设置里关闭"显示文件扩展名"时，文件不带扩展名显示；文件夹显示全名。</summary>
public sealed class FileNameTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not FileSystemItem item)
        {
            return string.Empty;
        }

        var showExtension = App.Services?.GetService<IStorageManager>()?.ShowFileExtensions ?? true;
        // For example, "report.txt" with extension ".txt" becomes "report". A name no longer than
        // its extension, such as ".txt", is kept whole so the text is never empty.
        return showExtension || item.IsFolder || item.Extension is not { Length: > 0 } extension || item.Name.Length <= extension.Length
            ? item.Name
            : item.Name[..^extension.Length];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>"类型"列：文件夹，或大写扩展名加"文件"。</summary>
public sealed class FileTypeTextConverter : IValueConverter
{
    /// <summary>
    /// The extension includes its dot, so the length must be more than 1 for a suffix to exist:
    /// ".pdf" gives "PDF 文件". An empty extension, or a lone dot, gives just "文件".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        FileSystemItem { IsFolder: true } => "文件夹",
        FileSystemItem { Extension: { Length: > 1 } extension } => extension[1..].ToUpperInvariant() + " 文件",
        FileSystemItem => "文件",
        _ => string.Empty,
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
