// Stand-in for WPF-UI's controls: plain WPF controls with the members this program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Stand-in: a plain window; the backdrop is applied by the program itself.</summary>
public class FluentWindow : Window
{
    /// <summary>Text that sets no foreground takes the theme's primary text colour.</summary>
    public FluentWindow()
    {
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }
}

/// <summary>Stand-in: a title strip that shows its Header and its Content one after another.</summary>
public class TitleBar : HeaderedContentControl
{
}

/// <summary>Stand-in: the standard WPF button.</summary>
public class Button : System.Windows.Controls.Button
{
}

/// <summary>Stand-in: a decorator whose Thickness reserves room for a shadow around its child.</summary>
public class EffectThicknessDecorator : Decorator
{
    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(Thickness), typeof(EffectThicknessDecorator),
        new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Thickness Thickness
    {
        get => (Thickness)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var t = Thickness;
        var inner = new Size(
            Math.Max(0, constraint.Width - t.Left - t.Right),
            Math.Max(0, constraint.Height - t.Top - t.Bottom));
        Child?.Measure(inner);
        var desired = Child?.DesiredSize ?? default;
        return new Size(desired.Width + t.Left + t.Right, desired.Height + t.Top + t.Bottom);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var t = Thickness;
        Child?.Arrange(new Rect(
            t.Left,
            t.Top,
            Math.Max(0, arrangeSize.Width - t.Left - t.Right),
            Math.Max(0, arrangeSize.Height - t.Top - t.Bottom)));
        return arrangeSize;
    }
}

/// <summary>Stand-in: shows the glyph of <see cref="Symbol"/> from the Windows icon font.</summary>
public class SymbolIcon : TextBlock
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).Text = char.ConvertFromUtf32((int)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = IconFont;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}

/// <summary>Stand-in: the symbols this program names, each valued with its Segoe MDL2 Assets code point.</summary>
public enum SymbolRegular
{
    Add24 = 0xE710,
    Archive24 = 0xE7B8,
    ArrowExit24 = 0xE89F,
    ArrowForward24 = 0xE72A,
    ArrowReset24 = 0xE777,
    ArrowSync24 = 0xE895,
    ArrowUndo24 = 0xE7A7,
    Calculator24 = 0xE8EF,
    ClipboardPaste24 = 0xE77F,
    Code24 = 0xE943,
    Compare24 = 0xE8AB,
    Copy24 = 0xE8C8,
    Cut24 = 0xE8C6,
    Delete24 = 0xE74D,
    Desktop24 = 0xE7F4,
    Document24 = 0xE8A5,
    DocumentText24 = 0xE7C3,
    Folder48 = 0xE8B7,
    FolderAdd24 = 0xE8F4,
    FolderOpen24 = 0xE838,
    FolderZip24 = 0xF012,
    ImageEdit24 = 0xEB9F,
    Info24 = 0xE946,
    Link24 = 0xE71B,
    MusicNote2Play24 = 0xE8D6,
    NoteEdit24 = 0xE70F,
    Pause24 = 0xE769,
    Play24 = 0xE768,
    RenameBox24 = 0xE8AC,
    ShareAndroid24 = 0xE72D,
    Shield24 = 0xEA18,
    Window24 = 0xE8A7,
    ZipFolder24 = 0xF013,
}

/// <summary>Stand-in: the window backdrops this program asks for.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}
