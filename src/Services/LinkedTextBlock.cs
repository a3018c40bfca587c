/*
 * Rebuilds this TextBlock's inlines whenever MarkedText or LinkBrush changes. The text is scanned
 * left to right for [label](url) markers. A marker becomes a Hyperlink only if its label is
 * non-empty and its url parses as an absolute https URI. Plain text between markers and every
 * rejected marker are added as Runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Ro3.Launcher.Services;

/// <summary>
/// Renders <c>[label](url)</c> markers (server-authored ticker/notice copy) as hyperlinks;
/// https urls only — anything else stays plain text.
/// </summary>
public sealed class LinkedTextBlock : TextBlock
{
    public static readonly DependencyProperty MarkedTextProperty =
        DependencyProperty.Register(nameof(MarkedText), typeof(string), typeof(LinkedTextBlock),
            new PropertyMetadata(null, OnMarkedTextChanged));

    /// <summary>
    /// LinkBrush shares the rebuild callback, so existing links are recoloured when the brush
    /// changes.
    /// </summary>
    public static readonly DependencyProperty LinkBrushProperty =
        DependencyProperty.Register(nameof(LinkBrush), typeof(Brush), typeof(LinkedTextBlock),
            new PropertyMetadata(Brushes.Blue, OnMarkedTextChanged));

    public string? MarkedText
    {
        get => (string?)GetValue(MarkedTextProperty);
        set => SetValue(MarkedTextProperty, value);
    }

    public Brush LinkBrush
    {
        get => (Brush)GetValue(LinkBrushProperty);
        set => SetValue(LinkBrushProperty, value);
    }

    private static void OnMarkedTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LinkedTextBlock)d).Rebuild();
    }

    private void Rebuild()
    {
        // Clearing first makes each rebuild replace the content rather than append to it.
        Inlines.Clear();
        string text = MarkedText ?? string.Empty;
        int pos = 0;
        while (pos < text.Length)
        {
            // The label runs from the first '[' to the first "](" after it, so a stray '[' earlier
            // in the text ends up inside the label.
            int open = text.IndexOf('[', pos);
            int mid = open < 0 ? -1 : text.IndexOf("](", open, StringComparison.Ordinal);
            int close = mid < 0 ? -1 : text.IndexOf(')', mid);
            // If any part of a marker is missing, the remaining text becomes one plain run and
            // scanning stops. A null or empty MarkedText adds no inlines at all.
            if (open < 0 || mid < 0 || close < 0)
            {
                Inlines.Add(new Run(text.Substring(pos)));
                return;
            }

            if (open > pos)
            {
                Inlines.Add(new Run(text.Substring(pos, open - pos)));
            }

            string label = text.Substring(open + 1, mid - open - 1);
            string url = text.Substring(mid + 2, close - mid - 2);

            // Trace for "text [a](b) tail": open=5, mid=7, close=10, label "a", url "b". "b" is
            // not an absolute URI, so the else branch keeps "[a](b)" as plain text and scanning
            // resumes at 11.
            if (label.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out Uri? target) &&
                target.Scheme == Uri.UriSchemeHttps)
            {
                var link = new Hyperlink(new Run(label))
                {
                    NavigateUri = target,
                    Foreground = LinkBrush,
                    ToolTip = target.AbsoluteUri,
                    Cursor = Cursors.Hand
                };
                Inlines.Add(link);
            }
            else
            {
                // A rejected marker is shown verbatim, brackets and parentheses included.
                Inlines.Add(new Run(text.Substring(open, close - open + 1)));
            }

            pos = close + 1;
        }
    }
}
