/*
 * Turns chat markdown into a read-only WPF RichTextBox. View parses the text with the Markdig
 * pipeline and maps each top-level block through ToBlock, which recurses into list items and
 * quotes. Headings and paragraphs go through Para and Add, which map each inline with ToInline,
 * recursing into links, emphasis and other containers. Block kinds with no case are dropped, while
 * inline kinds with no case fall back to their ToString text. Every hyperlink raises the one
 * static LinkClicked event, so all documents share its handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Ixvanor;

/// <summary>
/// The chat's markdown: Markdig reads the text, and each block and inline becomes a plain WPF
/// element of one read-only document whose text can be selected. A link's address goes to
/// LinkClicked.
/// </summary>
static class Md
{
    /// <summary>
    /// UseAutoLinks makes bare addresses in the text come back as links, not plain literals.
    /// </summary>
    static readonly MarkdownPipeline Pipe = new MarkdownPipelineBuilder().UseAutoLinks().Build();
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");
    /// <summary>The selection, and the links.</summary>
    public static readonly Brush Select = Palette.Make(0x5B, 0x8C, 0xFF);
    static readonly Brush CodeBg = Palette.Make(0xFF, 0xFF, 0xFF, 0x0F);
    static readonly Brush QuoteLine = Palette.Make(0x3A, 0x3A, 0x48);
    /// <summary>
    /// Static, so a handler added once hears link clicks from every document View builds.
    /// </summary>
    public static event Action<string>? LinkClicked;

    /// <summary>The text as a document; one still streaming takes no clicks on its links.</summary>
    public static RichTextBox View(string text, bool streaming)
    {
        // Zero page padding and a fixed line height keep the document flush with the chat bubble
        // around it.
        var doc = new FlowDocument { PagePadding = new Thickness(0), FontSize = 14, LineHeight = 22, Foreground = (Brush)Application.Current.FindResource("Text") };
        // ToBlock returns null for block kinds it does not map (a thematic break, for one), and
        // those are skipped.
        foreach (var b in Markdown.Parse(text, Pipe)) if (ToBlock(b) is { } x) doc.Blocks.Add(x);
        // In WPF a RichTextBox's hyperlinks take clicks only while IsDocumentEnabled is true, so a
        // streaming reply's links stay inert until it is done.
        return new RichTextBox
        {
            Document = doc, IsReadOnly = true, IsDocumentEnabled = !streaming, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), SelectionBrush = Select,
        };
    }

    static System.Windows.Documents.Block? ToBlock(Markdig.Syntax.Block b)
    {
        switch (b)
        {
            case HeadingBlock h:
                var head = Para(h.Inline);
                // Levels 1 and 2 get 17 pt; level 3 and deeper get 15 pt.
                head.FontSize = h.Level <= 2 ? 17 : 15;
                head.FontWeight = FontWeights.SemiBold;
                return head;
            case ParagraphBlock p:
                return Para(p.Inline);
            case CodeBlock c:
                // Lines.ToString joins the code lines with newlines; TrimEnd drops the trailing
                // ones so the box has no empty last line.
                return new Paragraph(new Run(c.Lines.ToString().TrimEnd('\n')))
                    { FontFamily = Mono, FontSize = 12.5, Background = CodeBg, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 8) };
            case ListBlock l:
                var list = new List { MarkerStyle = l.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(20, 0, 0, 0) };
                foreach (var item in l.OfType<ListItemBlock>())
                {
                    var li = new ListItem();
                    // An item's children are blocks too, so nested lists and paragraphs go back
                    // through ToBlock.
                    foreach (var sub in item) if (ToBlock(sub) is { } x) li.Blocks.Add(x);
                    list.ListItems.Add(li);
                }
                return list;
            case QuoteBlock q:
                var quote = new Section { BorderBrush = QuoteLine, BorderThickness = new Thickness(2, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0) };
                foreach (var sub in q) if (ToBlock(sub) is { } x) quote.Blocks.Add(x);
                return quote;
            default:
                return null;
        }
    }

    static Paragraph Para(ContainerInline? inlines)
    {
        var p = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
        Add(p.Inlines, inlines);
        return p;
    }

    static void Add(InlineCollection to, ContainerInline? from)
    {
        if (from != null) foreach (var i in from) to.Add(ToInline(i));
    }

    static System.Windows.Documents.Inline ToInline(Markdig.Syntax.Inlines.Inline i)
    {
        switch (i)
        {
            // The cases run in order: LinkInline and EmphasisInline are themselves
            // ContainerInlines, so they must come before the general ContainerInline case.
            case LiteralInline t: return new Run(t.Content.ToString());
            case CodeInline c: return new Run(c.Content) { FontFamily = Mono, Background = CodeBg };
            // A soft break (a single newline in the source) becomes a space, as markdown reads it;
            // only a hard break starts a new line.
            case LineBreakInline br: return br.IsHard ? new LineBreak() : new Run(" ");
            case HtmlEntityInline e: return new Run(e.Transcoded.ToString());
            case HtmlInline h: return new Run(h.Tag);
            case AutolinkInline a:
                var auto = Link(a.Url);
                auto.Inlines.Add(new Run(a.Url));
                return auto;
            case LinkInline l:
                var link = Link(l.Url);
                Add(link.Inlines, l);
                return link;
            case EmphasisInline e:
                // The delimiter count tells the styles apart: "**bold**" has 2 and becomes Bold,
                // "*it*" has 1 and becomes Italic.
                Span em = e.DelimiterCount >= 2 ? new Bold() : new Italic();
                Add(em.Inlines, e);
                return em;
            case ContainerInline c:
                var span = new Span();
                Add(span.Inlines, c);
                return span;
            default:
                return new Run(i.ToString());
        }
    }

    static Hyperlink Link(string? url)
    {
        var h = new Hyperlink { Foreground = Select };
        // A link with no address still shows its text, but clicking it raises nothing.
        h.Click += (_, _) => { if (!string.IsNullOrEmpty(url)) LinkClicked?.Invoke(url); };
        return h;
    }
}
