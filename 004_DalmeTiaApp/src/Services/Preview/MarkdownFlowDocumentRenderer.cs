/*
 * Turns Markdown text into a WPF FlowDocument in one pass. Render parses with a default Markdig
 * pipeline and hands each top-level block to ToBlock, which recurses into lists, quotes and other
 * containers, while Inlines and ToInline convert each block's inline content. Blocks with nothing
 * to show come back null and are left out, but every inline yields some element. Colours are set
 * as resource references, so they follow later changes to the brushes instead of being fixed at
 * render time.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using MdBlock = Markdig.Syntax.Block;
using MdInline = Markdig.Syntax.Inlines.Inline;

namespace DalmeTia.App.Services.Preview;

/// <summary>
/// 把 Markdown（由 Markdig 解析）排成 FlowDocument：标题、段落、有序与无序列表、引用、代码块、
/// 分隔线，以及强调、行内代码、链接、自动链接、HTML 实体与换行（只用 Markdig 的基本语法）。颜色引用主题画刷，随主题切换。
/// </summary>
public static class MarkdownFlowDocumentRenderer
{
    /// <summary>
    /// Built once and shared, since every call uses the same default settings.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().Build();
    /// <summary>
    /// Consolas first, with Microsoft YaHei UI as the fallback for characters Consolas lacks.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Consolas, Microsoft YaHei UI");

    public static FlowDocument Render(string markdown)
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(16),
            FontSize = 14,
        };
        document.SetResourceReference(FlowDocument.ForegroundProperty, "TextFillColorPrimaryBrush");
        foreach (var block in Markdown.Parse(markdown, Pipeline))
        {
            if (ToBlock(block) is { } converted)
            {
                document.Blocks.Add(converted);
            }
        }

        return document;
    }

    private static System.Windows.Documents.Block? ToBlock(MdBlock block)
    {
        // Headings, paragraphs and code blocks are leaf blocks, and lists and quotes are container
        // blocks, so the specific cases stand before the general ContainerBlock and LeafBlock
        // ones.
        switch (block)
        {
            case HeadingBlock heading:
                var title = Inlines(new Paragraph { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 6) }, heading.Inline);
                // Levels 1 to 3 get 26, 22 and 18; deeper levels share 15, just above the 14 used
                // for body text.
                title.FontSize = heading.Level switch { 1 => 26, 2 => 22, 3 => 18, _ => 15 };
                return title;
            case ParagraphBlock paragraph:
                return Inlines(new Paragraph { Margin = new Thickness(0, 0, 0, 8) }, paragraph.Inline);
            case ListBlock list:
                var items = new List
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                };
                // Each item becomes a ListItem holding its converted child blocks, so a nested
                // list nests as a WPF list.
                foreach (var child in list.OfType<ListItemBlock>())
                {
                    var item = new ListItem();
                    item.Blocks.AddRange(child.Select(ToBlock).OfType<System.Windows.Documents.Block>());
                    items.ListItems.Add(item);
                }

                return items;
            case QuoteBlock quote:
                var section = new Section { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(12, 0, 0, 0), BorderThickness = new Thickness(3, 0, 0, 0) };
                section.SetResourceReference(Section.BorderBrushProperty, "AccentFillColorDefaultBrush");
                section.SetResourceReference(Section.ForegroundProperty, "TextFillColorSecondaryBrush");
                section.Blocks.AddRange(quote.Select(ToBlock).OfType<System.Windows.Documents.Block>());
                return section;
            case CodeBlock code:
                // The line array behind code.Lines can be longer than its Count, so Take keeps
                // only the real lines. Fenced and indented code both arrive here, and the fence's
                // info string is not used.
                var codeParagraph = new Paragraph(new Run(string.Join("\n", code.Lines.Lines.Take(code.Lines.Count).Select(l => l.ToString()))))
                {
                    FontFamily = CodeFont,
                    FontSize = 13,
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                codeParagraph.SetResourceReference(Paragraph.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
                return codeParagraph;
            case ThematicBreakBlock:
                return new BlockUIContainer(new System.Windows.Controls.Separator { Margin = new Thickness(0, 8, 0, 8) });
            // Any other container becomes a plain Section of its converted children.
            case ContainerBlock container:
                var group = new Section();
                group.Blocks.AddRange(container.Select(ToBlock).OfType<System.Windows.Documents.Block>());
                return group;
            // Other leaf blocks appear only when they carry inline content; the rest return null
            // and are left out.
            case LeafBlock leaf when leaf.Inline is not null:
                return Inlines(new Paragraph(), leaf.Inline);
            default:
                return null;
        }
    }

    private static Paragraph Inlines(Paragraph paragraph, ContainerInline? inlines)
    {
        foreach (var inline in inlines ?? Enumerable.Empty<MdInline>())
        {
            paragraph.Inlines.Add(ToInline(inline));
        }

        return paragraph;
    }

    private static System.Windows.Documents.Inline ToInline(MdInline inline)
    {
        // LinkInline and EmphasisInline are containers themselves, so they must match before the
        // generic ContainerInline case.
        switch (inline)
        {
            case LiteralInline literal:
                return new Run(literal.Content.ToString());
            case CodeInline code:
                var run = new Run(code.Content) { FontFamily = CodeFont };
                run.SetResourceReference(Run.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
                return run;
            case LineBreakInline lineBreak:
                // A soft break inside a paragraph reads as a space; only a hard break starts a new
                // line.
                return lineBreak.IsHard ? new LineBreak() : new Run(" ");
            case EmphasisInline emphasis:
                // Two or more delimiters mean strong emphasis: "**x**" becomes Bold and "*x*"
                // becomes Italic.
                var span = emphasis.DelimiterCount >= 2 ? (Span)new Bold() : new Italic();
                span.Inlines.AddRange(emphasis.Select(ToInline));
                return span;
            case LinkInline link:
                var hyperlink = new Span();
                hyperlink.SetResourceReference(Span.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                // Links are coloured but not clickable, and a link without text shows its URL.
                hyperlink.Inlines.AddRange(link.Any() ? link.Select(ToInline) : [new Run(link.Url)]);
                return hyperlink;
            case AutolinkInline autolink:
                var address = new Run(autolink.Url);
                address.SetResourceReference(Run.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                return address;
            case HtmlEntityInline entity:
                return new Run(entity.Transcoded.ToString());
            case ContainerInline container:
                var group = new Span();
                group.Inlines.AddRange(container.Select(ToInline));
                return group;
            case HtmlInline html:
                // Inline HTML is shown as its raw tag text and is not interpreted.
                return new Run(html.Tag);
            default:
                // Any other inline falls back to its ToString text, so nothing is silently
                // dropped.
                return new Run(inline.ToString());
        }
    }
}
