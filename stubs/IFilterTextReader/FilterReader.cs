// Replaces IFilterTextReader, which drives the text filters that Windows registers per file type;
// no registry here serves it and no such filters exist here. It reads the text as a filter does:
// plain-text files line by line, Word documents (.docx) a line per paragraph; any other file type
// throws as a missing filter does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace IFilterTextReader
{
    public class FilterReader : IDisposable
    {
        private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly string[] TextExtensions = { ".txt", ".text", ".csv", ".tsv", ".xml", ".htm", ".html", ".log", ".ini", ".md" };
        private readonly FilterReaderOptions _options;
        private readonly IEnumerator<string> _lines;

        /// <summary>
        /// Opens fileName with the filter for extension, or for the file's own extension when
        /// extension is empty.
        /// </summary>
        public FilterReader(string fileName, string extension, FilterReaderOptions options)
        {
            _options = options ?? new FilterReaderOptions();
            if (string.IsNullOrEmpty(extension))
            {
                extension = Path.GetExtension(fileName);
            }
            extension = extension.ToLowerInvariant();
            IEnumerable<string> lines;
            if (TextExtensions.Contains(extension))
            {
                lines = File.ReadAllLines(fileName);
            }
            else if (extension == ".docx")
            {
                lines = ReadWordParagraphs(fileName);
            }
            else
            {
                throw new NotSupportedException($"No filter registered for the file type '{extension}' of '{fileName}'");
            }
            _lines = lines.GetEnumerator();
        }

        /// <summary>
        /// Returns the next line of text, or null at the end.
        /// </summary>
        public string ReadLine()
        {
            if (!_lines.MoveNext())
            {
                return null;
            }
            var line = _lines.Current;
            if (_options.DoCleanUpCharacters)
            {
                line = Regex.Replace(new string(line.Select(c => char.IsControl(c) ? ' ' : c).ToArray()), " {2,}", " ");
            }
            return line;
        }

        public void Dispose()
        {
            _lines.Dispose();
        }

        /// <summary>
        /// The paragraphs of word/document.xml, each the text of its runs, with the word break
        /// separator for tabs and breaks.
        /// </summary>
        private List<string> ReadWordParagraphs(string fileName)
        {
            var paragraphs = new List<string>();
            using (var archive = ZipFile.OpenRead(fileName))
            {
                var entry = archive.GetEntry("word/document.xml") ?? throw new InvalidDataException($"'{fileName}' holds no word/document.xml");
                using (var reader = XmlReader.Create(entry.Open()))
                {
                    StringBuilder paragraph = null;
                    var inText = false;
                    while (reader.Read())
                    {
                        if (inText && (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.SignificantWhitespace || reader.NodeType == XmlNodeType.Whitespace))
                        {
                            paragraph?.Append(reader.Value);
                        }
                        else if (reader.NamespaceURI != WordNamespace)
                        {
                            continue;
                        }
                        else if (reader.NodeType == XmlNodeType.Element)
                        {
                            switch (reader.LocalName)
                            {
                                case "p":
                                    paragraph = new StringBuilder();
                                    if (reader.IsEmptyElement)
                                    {
                                        paragraphs.Add(string.Empty);
                                        paragraph = null;
                                    }
                                    break;
                                case "t":
                                    inText = !reader.IsEmptyElement;
                                    break;
                                case "tab":
                                case "br":
                                case "cr":
                                    paragraph?.Append(_options.WordBreakSeparator);
                                    break;
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "t")
                        {
                            inText = false;
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "p" && paragraph != null)
                        {
                            paragraphs.Add(paragraph.ToString());
                            paragraph = null;
                        }
                    }
                }
            }
            return paragraphs;
        }
    }
}
