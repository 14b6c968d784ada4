/*
 * Turns delimited text into rows of string fields in three independent steps: ReadAllText decodes
 * the file's bytes, DetectDelimiter picks comma, semicolon or tab from the first non-blank line,
 * and Parse splits the text into rows. The methods share no state. Parse takes the delimiter as an
 * argument and does not detect it.
 */
namespace MIDP.SheetManager.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    internal static class CsvReader
    {
        /// <summary>
        /// The byte order mark decides the decoding. UTF-16 little- or big-endian marks are skipped
        /// as two bytes. Any other input is tried as strict UTF-8, and one invalid sequence
        /// switches the whole file to Encoding.Default.
        /// </summary>
        internal static string ReadAllText(string path)
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length == 0)
            {
                return string.Empty;
            }

            string text;
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            {
                text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            }
            else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            {
                text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            }
            else
            {
                try
                {
                    // Passing true as the second argument makes invalid bytes throw
                    // DecoderFallbackException instead of becoming replacement characters, and
                    // that exception triggers the fallback below.
                    text = new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    text = Encoding.Default.GetString(bytes);
                }
            }

            // GetString keeps a UTF-8 byte order mark as U+FEFF. Dropping it keeps the first
            // header cell from starting with an invisible character.
            if (text.Length > 0 && text[0] == '\uFEFF')
            {
                text = text.Substring(1);
            }

            return text;
        }

        /// <summary>
        /// Counts delimiters only outside quotes. Tab wins only when it is strictly more frequent
        /// than both others, and semicolon only when strictly more frequent than comma. For
        /// example, "a;b,c;d" gives ';', and "a\tb;c" has one tab and one semicolon, so it also
        /// gives ';'.
        /// </summary>
        internal static char DetectDelimiter(string text)
        {
            var firstLine = string.Empty;
            foreach (var line in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    firstLine = line;
                    break;
                }
            }

            // Empty or all-whitespace text falls back to comma.
            if (firstLine.Length == 0)
            {
                return ',';
            }

            var commas = 0;
            var semicolons = 0;
            var tabs = 0;
            var inQuotes = false;

            for (var index = 0; index < firstLine.Length; index++)
            {
                var character = firstLine[index];
                if (character == '"')
                {
                    // A doubled quote inside quotes is an escaped quote. It is skipped as a pair
                    // so it does not toggle the quoted state.
                    if (inQuotes && index + 1 < firstLine.Length && firstLine[index + 1] == '"')
                    {
                        index++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (!inQuotes)
                {
                    if (character == ',')
                    {
                        commas++;
                    }
                    else if (character == ';')
                    {
                        semicolons++;
                    }
                    else if (character == '\t')
                    {
                        tabs++;
                    }
                }
            }

            if (tabs > commas && tabs > semicolons)
            {
                return '\t';
            }

            if (semicolons > commas)
            {
                return ';';
            }

            return ',';
        }

        /// <summary>
        /// Works as a single-pass state machine in which quoted fields may hold delimiters, line
        /// breaks and doubled quotes. For example, a,"b,""c""",d gives a, b,"c" and d. Any quote
        /// outside quoted mode opens it, even mid-field, and text after a closing quote joins the
        /// same field.
        /// </summary>
        internal static List<List<string>> Parse(string text, char delimiter)
        {
            var rows = new List<List<string>>();
            var currentRow = new List<string>();
            var field = new StringBuilder();
            var inQuotes = false;

            for (var index = 0; index < text.Length; index++)
            {
                var character = text[index];
                if (inQuotes)
                {
                    if (character == '"')
                    {
                        if (index + 1 < text.Length && text[index + 1] == '"')
                        {
                            field.Append('"');
                            index++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(character);
                    }
                }
                else if (character == '"')
                {
                    // The opening quote itself is not kept in the field.
                    inQuotes = true;
                }
                else if (character == delimiter)
                {
                    currentRow.Add(field.ToString());
                    // Setting Length to 0 clears the builder so it can be reused for the next
                    // field.
                    field.Length = 0;
                }
                else if (character == '\r' || character == '\n')
                {
                    // CRLF counts as one break, and a lone CR or LF also ends a row. A blank line
                    // becomes a row with one empty field.
                    if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    {
                        index++;
                    }

                    currentRow.Add(field.ToString());
                    field.Length = 0;
                    rows.Add(currentRow);
                    currentRow = new List<string>();
                }
                else
                {
                    field.Append(character);
                }
            }

            // Flushes a last row that has no trailing newline. When the text ends with a newline
            // both are empty, so no extra row is added, and empty text returns no rows.
            if (field.Length > 0 || currentRow.Count > 0)
            {
                currentRow.Add(field.ToString());
                rows.Add(currentRow);
            }

            return rows;
        }
    }
}
