using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using qualavex.agent.net.config;
using qualavex.agent.net.logging;
using qualavex.agent.net.messaging;


namespace qualavex.agent.net.Converters
{
    /// <summary>
    /// This class is used to parse the HL7 specific Bold and New Line format and
    /// perform respective actions for the same.
    /// </summary>
    public class HL7Converter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Turns HL7 bold and line-break escapes into brace tags, then builds WPF inlines from them.
    /// Italic and underline tags are understood, but they appear only if they are already in the
    /// text.
    /// </summary>
    public static class HL7TextBlockConverter
    {
        // HL7 tags
        private const string StartBOLD = "\\H\\";
        private const string EndBOLD = "\\N\\";
        private const string NewLine = "\\.br\\";
        // WPF tags
        private const string StartBOLDFormat = "{Bold}";
        private const string EndBOLDFormat = "{/Bold}";
        private const string NewLineFormat = "{LineBreak/}";
        private const string StartItalicFormat = "{Italic}";
        private const string EndItalicFormat = "{/Italic}";
        private const string StartUnderlineFormat = "{Underline}";
        private const string EndUnderlineFormat = "{/Underline}";

        /// <summary>
        /// Example: "\H\Result\N\\.br\ok" becomes "{Bold}Result{/Bold}{LineBreak/}ok". A value that
        /// is not a string throws.
        /// </summary>
        public static string GetHL7ConvertedText(object value)
        {
            String unConvertedText = value as String;
            String convertedText = unConvertedText.Replace(StartBOLD, StartBOLDFormat);
            convertedText = convertedText.Replace(EndBOLD, EndBOLDFormat);
            convertedText = convertedText.Replace(NewLine, NewLineFormat);

            return convertedText;
        }

        /// <summary>
        /// This attached dependency property can be applied to FlowDocTextBox/FlowDocReader
        /// to transform the input tags in the content to the WPF acceptable format and display as
        /// specified. This property is needed make HL7 compatible.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty =
            DependencyProperty.RegisterAttached(
                "FormattedText",
                typeof(string),
                typeof(HL7TextBlockConverter),
                new UIPropertyMetadata(
                    "",
                    FormattedTextChanged)
                    );

        public static string GetFormattedText(DependencyObject obj)
        {
            return (string)obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, string value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }

        /// <summary>
        /// A single tagged section becomes Bold, Italic, Underline or LineBreak around its inner
        /// text. Several sections become a Span of their results.
        /// </summary>
        private static Inline Traverse(string value)
        {
            string[] sections = SplitIntoSections(value);
            if (sections.Length.Equals(1))
            {
                var item = sections[0];
                string token;
                int startIndex;
                int endIndex;
                if (GetTokenInfo(item, out token, out startIndex, out endIndex))
                {
                    // SplitIntoSections guarantees the section starts with the token and ends with
                    // its close tag, which is one character longer. For "{Bold}c{/Bold}" (14
                    // chars, token 6) this takes 14 - 1 - 12 = 1 char, "c". An empty pair gives
                    // "", which becomes an empty Span.
                    var extractedText = token.Length.Equals(endIndex - startIndex) ? null : item.Substring(token.Length, item.Length - 1 - (token.Length * 2));
                    switch (token)
                    {
                        case StartBOLDFormat:
                            {
                                return new Bold(Traverse(extractedText));
                            }
                        case StartItalicFormat:
                            {
                                return new Italic(Traverse(extractedText));
                            }
                        case StartUnderlineFormat:
                            {
                                return new Underline(Traverse(extractedText));
                            }
                        case NewLineFormat:
                            {
                                return new LineBreak();
                            }
                        // Unknown tags, and self-closing tags other than LineBreak, are shown
                        // literally.
                        default:
                            return new Run(item);
                    }
                }
                return new Run(item);
            }
            var span = new Span();
            foreach (var item in sections)
            {
                span.Inlines.Add(Traverse(item));
            }
            return span;
        }

        private const string endTagToken = "/}";

        /// <summary>
        /// Extracts the token and index information from the given text.
        /// </summary>
        /// <param name="value">The Text from which the token needs to be extracted.</param>
        /// <param name="token">To store the output token</param>
        /// <param name="startIndex">To store the index of starting of token</param>
        /// <param name="endIndex">To store the index of ending of token</param>
        /// <returns>True value if Token is extracted successfully. Else False</returns>
        private static bool GetTokenInfo(string value, out string token, out int startIndex, out int endIndex)
        {
            // The token runs from the first "{" to the first "}" after it, and one ending in "/}" is
            // self-closing. Otherwise the close tag is the token with "/" inserted ("{Bold}" gives
            // "{/Bold}"). Nested same-name tags are counted so endIndex lands just past the
            // matching close.
            token = null;
            endIndex = -1;
            startIndex = value.IndexOf("{");
            var endIndexOfStart = value.IndexOf("}", Math.Max(startIndex, 0));
            if (startIndex < 0)
            {
                return false;
            }
            if (endIndexOfStart < 0)
            {
                return false;
            }
            token = value.Substring(startIndex, endIndexOfStart - startIndex + 1);
            if (token.EndsWith(endTagToken))
            {
                endIndex = startIndex + token.Length;
                return true;
            }
            var endBlock = token.Insert(1, "/");
            var inlineDepth = 0;
            var nextStartIndex = -1;
            var nextEndIndex = -1;
            var currentIndex = 0;
            // Example: "a{Bold}x{Bold}y{/Bold}{/Bold}b" gives startIndex 1 and endIndex 29, at
            // "b". An open tag with no later close returns false, and the caller keeps the rest as
            // plain text.
            do
            {
                nextStartIndex = value.IndexOf(token, currentIndex);
                nextEndIndex = value.IndexOf(endBlock, currentIndex);
                if (nextStartIndex >= 0 && nextStartIndex < nextEndIndex)
                {
                    inlineDepth++;
                    currentIndex = nextStartIndex + token.Length;
                }
                else if (nextEndIndex >= 0 && inlineDepth > 0)
                {
                    inlineDepth--;
                    currentIndex = nextEndIndex + endBlock.Length;
                }
                else
                {
                    return false;
                }
            } while (inlineDepth > 0);
            endIndex = currentIndex;
            return true;
        }

        /// <summary>
        /// Splits the given text into different sections based on tags [{TagName}] present in the text.
        /// </summary>
        /// <param name="value">The text which has to be splitted.</param>
        /// <returns>Array of strings containing the splitted text.</returns>
        private static string[] SplitIntoSections(string value)
        {
            // Example: "ab{Bold}c{/Bold}d" gives "ab", "{Bold}c{/Bold}" and "d". Null or empty
            // input gives an empty array.
            var sections = new List<string>();
            while (!string.IsNullOrEmpty(value))
            {
                string token;
                int startIndex, endIndex;
                if (GetTokenInfo(value, out token, out startIndex, out endIndex))
                {
                    if (startIndex > 0)
                    {
                        sections.Add(value.Substring(0, startIndex));
                    }
                    sections.Add(value.Substring(startIndex, endIndex - startIndex));
                    value = value.Substring(endIndex);
                }
                else
                {
                    sections.Add(value);
                    value = null;
                }
            }
            return sections.ToArray();
        }

        /// <summary>
        /// FlowDocTextBox/FlowDocReader is empty / removed the data while trying to add Inline instance / specific tags
        /// FlowDocTextBox/FlowDocReader text gets corrupted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void FormattedTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var message = e.NewValue as string;
            // A null value returns before anything is reset, so the previous document and listener
            // state stay in place.
            if (message == null)
            {
                return;
            }

            // Cleared first, so a failed conversion leaves no inlines or blocks from the previous
            // message.
            ViewResultListener.Instance.flowDocInlines = null;
            ViewResultListener.Instance.flowDocBlocks = null;

            var flowDoc = sender as FlowDocument;
            // The font is taken from the first FlowDocument only and kept after that.
            if (ViewResultListener.Instance.fontFamily == null && flowDoc != null)
            {
                ViewResultListener.Instance.fontFamily = flowDoc.FontFamily;
            }
            if (flowDoc != null)
            {
                flowDoc.Blocks.Clear();
            }

            string convertedText = "";
            try
            {
                // Text containing the RTF header anywhere is loaded as RTF. Everything else is
                // treated as HL7.
                if (message.Contains(@"{\rtf1\ansi\"))
                {
                    // Text is in RTF format
                    // Load the RTF text into the flow document
                    System.IO.MemoryStream ms = new System.IO.MemoryStream();
                    Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(message);
                    ms.Write(bytes, 0, bytes.Length);
                    ms.Position = 0;
                    TextRange txt = new TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
                    txt.Load(ms, DataFormats.Rtf);
                    ms.Close();
                    ViewResultListener.Instance.flowDocBlocks = flowDoc.Blocks;
                }
                else
                {
                    // Text is HL7 
                    convertedText = GetHL7ConvertedText(message);
                    // Only a FlowDocument target receives HL7 content.
                    if (flowDoc != null)
                    {
                        // Convert and apply formatting
                        var paragraph = new Paragraph();
                        paragraph.Inlines.Add(Traverse(convertedText));
                        ViewResultListener.Instance.flowDocInlines = paragraph.Inlines;
                        flowDoc.Blocks.Add(paragraph);
                    }
                }
            }

            catch (Exception ex)
            {
                // The log gets the exception message, while the document shows a fixed notice.
                EventLoggingClass.LogMsg("Conversion error - can't retrieve message: " + ex.Message, "E");
                flowDoc.Blocks.Add(new Paragraph(new Run("Conversion error occurred. See logs for details")));
            }
        }
    }
}
