// Stands in for the companion's book conversion: EPUB chapters as TextMeshPro rich text.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using VersOne.Epub;
using VersOne.Epub.Options;

static class BookText
{
    static readonly Regex Dropped = new(@"<!--.*?-->|<(head|script|style)\b[^>]*>.*?</\1\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Token = new(@"<(/?)([A-Za-z][\w:-]*)[^>]*>|<[^>]*>|([^<]+)");
    static readonly Regex Spaces = new(@"\s+");
    static readonly HashSet<string> Blocks = new() { "p", "div", "li", "blockquote", "h4", "h5", "h6" };

    /// <summary>The cover image bytes, or null when the book has none.</summary>
    public static byte[] Cover(string file)
    {
        using var book = EpubReader.OpenBook(file, EpubReaderOptionsPreset.RELAXED);
        return book.ReadCover();
    }

    /// <summary>One rich-text string per HTML file of the reading order, empty ones skipped.</summary>
    public static List<string> Chapters(string file)
    {
        var book = EpubReader.ReadBook(file, EpubReaderOptionsPreset.RELAXED);
        return book.ReadingOrder.Select(c => ToRichText(c.Content)).Where(t => t.Length > 0).ToList();
    }

    /// <summary>
    /// h1-h3 become big bold lines, paragraphs end in a blank line, b/strong and i/em are kept,
    /// every other tag is dropped, entities are decoded and runs of whitespace collapsed.
    /// </summary>
    public static string ToRichText(string html)
    {
        var sb = new StringBuilder();
        foreach (Match m in Token.Matches(Dropped.Replace(html, "")))
        {
            if (m.Groups[3].Success)
            {
                var text = WebUtility.HtmlDecode(Spaces.Replace(m.Groups[3].Value, " "));
                sb.Append(sb.Length == 0 || sb[^1] == '\n' ? text.TrimStart() : text);
                continue;
            }
            if (!m.Groups[2].Success) continue;
            bool close = m.Groups[1].Value == "/";
            string tag = m.Groups[2].Value.ToLowerInvariant();
            switch (tag)
            {
                case "h1" or "h2" or "h3":
                    if (close) { TrimEnd(sb); sb.Append("</b></size>\n"); }
                    else { LineBreaks(sb, 1); sb.Append("<size=150%><b>"); }
                    break;
                case "br": TrimEnd(sb); sb.Append('\n'); break;
                case "b" or "strong": sb.Append(close ? "</b>" : "<b>"); break;
                case "i" or "em": sb.Append(close ? "</i>" : "<i>"); break;
                default:
                    // A block ends in a blank line, unless it added no text since the last break.
                    if (Blocks.Contains(tag) && !(close && sb.Length > 0 && sb[^1] == '\n')) LineBreaks(sb, close ? 2 : 1);
                    break;
            }
        }
        return sb.ToString().Trim();
    }

    static void TrimEnd(StringBuilder sb)
    {
        while (sb.Length > 0 && sb[^1] == ' ') sb.Length--;
    }

    /// <summary>Makes the text end in (at least) n newlines, unless it is still empty.</summary>
    static void LineBreaks(StringBuilder sb, int n)
    {
        TrimEnd(sb);
        if (sb.Length == 0) return;
        int have = 0;
        while (have < sb.Length && sb[sb.Length - 1 - have] == '\n') have++;
        sb.Append('\n', Math.Max(0, n - have));
    }
}
