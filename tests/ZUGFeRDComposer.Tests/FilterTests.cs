/*
 * Runs the program on a Word document and on a file type with no filter. A document built in code
 * must yield the same invoice XML as the plain text example, and the /OF dump must equal the text
 * the filter extracted.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Text taken out of a document through the filter (/IF, /OF).
  /// </summary>
  public class FilterTests
  {
    [Fact]
    public void WordDocumentBecomesInvoiceXml()
    {
      using (var composer = new Composer())
      {
        // Each invoice line becomes one paragraph, escaped so that characters such as ampersands
        // don't break the XML, and the trailing newline is trimmed first so that no empty
        // paragraph is added.
        var paragraphs = Composer.ExampleInvoice.TrimEnd('\n').Split('\n')
          .Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{SecurityElement.Escape(line)}</w:t></w:r></w:p>");
        using (var zip = ZipFile.Open(composer.PathOf("invoice.docx"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
          // The archive holds only word/document.xml, and that is enough for the filter to read
          // the paragraphs.
          writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(paragraphs) + "</w:body></w:document>");
        }

        Assert.Equal(0, composer.Run("/IF", "invoice.docx", "/OX", "out.xml", "/OF", "dump.txt"));
        var xml = XDocument.Load(composer.PathOf("out.xml"));
        Assert.Equal("Software licence", JobTests.Value(xml, "Name", 1));
        Assert.Equal("1499.40", JobTests.Value(xml, "GrandTotalAmount"));
        // Comparing with the untrimmed example means the dump must end with the same trailing
        // newline as the source text.
        Assert.Equal(Composer.ExampleInvoice.Split('\n'), composer.Read("dump.txt").Split('\n'));
      }
    }

    [Fact]
    public void FileTypeWithoutFilterFails()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.odt", Composer.ExampleInvoice);
        Assert.Equal(1, composer.Run("/IF", "invoice.odt", "/OX", "out.xml"));
        Assert.Contains(";ERROR;Exception call in IFIlterCmd:No filter registered for the file type '.odt'", composer.Output);
      }
    }
  }
}
