using System.Windows;
using System.Windows.Documents;

namespace Solbevan.Setup;

/// <summary>The licence terms as a document for the terms page's read-only viewer.</summary>
internal static class TermsDocument
{
    /// <summary>
    /// One paragraph per block of lines separated by blank lines; the lines of a block keep their
    /// breaks. Nothing sets a font or colour, so the viewer's apply.
    /// </summary>
    public static FlowDocument Build(string terms)
    {
        var document = new FlowDocument { PagePadding = new Thickness(0) };
        if (string.IsNullOrEmpty(terms))
            return document;

        Paragraph paragraph = null;
        foreach (string line in terms.Replace("\r\n", "\n").Split('\n', '\r'))
        {
            if (line.Trim().Length == 0)
            {
                paragraph = null;
                continue;
            }
            if (paragraph is null)
            {
                // Only space below, so the first block starts at the top of the viewer.
                paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
                document.Blocks.Add(paragraph);
            }
            else
            {
                paragraph.Inlines.Add(new LineBreak());
            }
            paragraph.Inlines.Add(new Run(line.TrimEnd()));
        }
        return document;
    }
}
