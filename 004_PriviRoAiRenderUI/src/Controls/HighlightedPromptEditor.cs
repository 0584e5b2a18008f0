/*
 * A RichTextBox that mirrors its content into a plain-string Text property and redraws the content
 * so every occurrence of the highlight terms is shown in a bold accent color. Typing raises
 * TextChanged, which reads the document back as a string, pushes it to Text, and rebuilds the
 * single paragraph into plain and highlighted runs, restoring the caret by character offset.
 * Setting Text or HighlightTerms from code rebuilds the same way. The _isUpdatingDocument flag is
 * shared by all three entry points so that events raised while a rebuild is in progress return
 * early.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PriviRo.AiRender.UI.Controls
{
    public sealed class HighlightedPromptEditor : RichTextBox
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(HighlightedPromptEditor),
            new FrameworkPropertyMetadata(string.Empty, OnTextChanged));

        /// <summary>
        /// Holds all terms in one string, separated by the U+001F character; empty pieces are
        /// dropped when it is split.
        /// </summary>
        public static readonly DependencyProperty HighlightTermsProperty = DependencyProperty.Register(
            nameof(HighlightTerms),
            typeof(string),
            typeof(HighlightedPromptEditor),
            new FrameworkPropertyMetadata(string.Empty, OnHighlightTermsChanged));

        private static readonly Brush HighlightBrush = CreateBrush(Color.FromRgb(0x8b, 0x5c, 0xf6));
        private static readonly Brush NormalBrush = CreateBrush(Color.FromRgb(0xdb, 0xe8, 0xff));
        /// <summary>
        /// True only inside RebuildDocument, whose try/finally always resets it even if building
        /// the runs throws.
        /// </summary>
        private bool _isUpdatingDocument;

        public HighlightedPromptEditor()
        {
            // Zero page padding makes the text start at the control's edge.
            Document = new FlowDocument(new Paragraph())
            {
                PagePadding = new Thickness(0)
            };
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            TextChanged += HandleDocumentTextChanged;
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string HighlightTerms
        {
            get => (string)GetValue(HighlightTermsProperty);
            set => SetValue(HighlightTermsProperty, value);
        }

        private static void OnTextChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
        {
            var editor = (HighlightedPromptEditor)dependencyObject;
            if (editor._isUpdatingDocument)
            {
                return;
            }

            // A Text value set from code has no caret position worth keeping, so none is passed
            // and the caret is not moved.
            editor.RebuildDocument((string?)eventArgs.NewValue ?? string.Empty, null);
        }

        private static void OnHighlightTermsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
        {
            var editor = (HighlightedPromptEditor)dependencyObject;
            if (editor._isUpdatingDocument)
            {
                return;
            }

            // The offset is taken before the rebuild, because the rebuild discards the runs the
            // current caret points into.
            var caretOffset = editor.GetCaretTextOffset();
            editor.RebuildDocument(editor.ReadDocumentText(), caretOffset);
        }

        private void HandleDocumentTextChanged(object? sender, TextChangedEventArgs eventArgs)
        {
            if (_isUpdatingDocument)
            {
                return;
            }

            var caretOffset = GetCaretTextOffset();
            var text = ReadDocumentText();
            // SetCurrentValue updates the value without replacing a binding set on Text.
            SetCurrentValue(TextProperty, text);
            RebuildDocument(text, caretOffset);
        }

        private void RebuildDocument(string text, int? caretOffset)
        {
            _isUpdatingDocument = true;
            try
            {
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0)
                };

                // Duplicates are removed and longer terms come first, which settles ties below.
                // With terms "cat" and "cats" and text "cats", both match at 0. The strict < keeps
                // the first one found, "cats", so the longer term wins.
                var terms = (HighlightTerms ?? string.Empty)
                    .Split(new[] { '\u001F' }, StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.Ordinal)
                    .OrderByDescending(value => value.Length)
                    .ToArray();

                var index = 0;
                while (index < text.Length)
                {
                    // int.MaxValue marks that no term has matched yet at or after index.
                    var bestIndex = int.MaxValue;
                    string? bestTerm = null;

                    foreach (var term in terms)
                    {
                        var termIndex = text.IndexOf(term, index, StringComparison.Ordinal);
                        if (termIndex < 0)
                        {
                            continue;
                        }

                        if (bestIndex == int.MaxValue || termIndex < bestIndex)
                        {
                            bestIndex = termIndex;
                            bestTerm = term;
                        }
                    }

                    // When no term occurs in the rest of the text, the whole remainder becomes one
                    // plain run and the scan ends.
                    if (bestIndex == int.MaxValue || bestTerm is null)
                    {
                        paragraph.Inlines.Add(new Run(text.Substring(index))
                        {
                            Foreground = NormalBrush
                        });
                        break;
                    }

                    if (bestIndex > index)
                    {
                        paragraph.Inlines.Add(new Run(text.Substring(index, bestIndex - index))
                        {
                            Foreground = NormalBrush
                        });
                    }

                    paragraph.Inlines.Add(new Run(bestTerm)
                    {
                        Foreground = HighlightBrush,
                        FontWeight = FontWeights.SemiBold
                    });

                    // Scanning resumes after the match, so matches never overlap. Text "aaa" with
                    // term "aa" yields a highlighted "aa" and then a plain "a".
                    index = bestIndex + bestTerm.Length;
                }

                // Empty text gives a paragraph with no runs, so an empty run is added to keep
                // somewhere to type.
                if (text.Length == 0)
                {
                    paragraph.Inlines.Add(new Run(string.Empty));
                }

                Document.Blocks.Clear();
                Document.Blocks.Add(paragraph);

                if (caretOffset.HasValue)
                {
                    CaretPosition = FindTextPosition(paragraph.ContentStart, paragraph.ContentEnd, caretOffset.Value);
                }
            }
            finally
            {
                _isUpdatingDocument = false;
            }
        }

        private string ReadDocumentText()
        {
            // The range text ends with the paragraph break "\r\n", which is stripped so Text holds
            // only what was typed.
            var text = new TextRange(Document.ContentStart, Document.ContentEnd).Text;
            if (!text.EndsWith("\r\n", StringComparison.Ordinal))
            {
                return text;
            }

            return text.Substring(0, text.Length - 2);
        }

        private int GetCaretTextOffset()
        {
            // This uses the same TextRange text measure as ReadDocumentText. Since the rebuilt
            // document has identical text, the count maps back to the same character.
            var range = new TextRange(Document.ContentStart, CaretPosition);
            return range.Text.Length;
        }

        private static TextPointer FindTextPosition(TextPointer start, TextPointer end, int offset)
        {
            var remaining = Math.Max(0, offset);
            // Only text runs consume the offset; element boundaries are skipped. With runs "a "
            // and "cat" and offset 4, the first run leaves 2, so the caret lands two characters
            // into "cat". An offset past all text returns end.
            for (TextPointer? current = start; current is not null && current.CompareTo(end) < 0; current = current.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (current.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text)
                {
                    continue;
                }

                var value = current.GetTextInRun(LogicalDirection.Forward);
                // Using <= places an offset that falls exactly on a run boundary at the end of the
                // earlier run.
                if (remaining <= value.Length)
                {
                    return current.GetPositionAtOffset(remaining) ?? current;
                }

                remaining -= value.Length;
            }

            return end;
        }

        private static Brush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            // Freezing makes the shared static brushes read-only, so every editor instance can use
            // them, even on other threads.
            brush.Freeze();
            return brush;
        }
    }
}
