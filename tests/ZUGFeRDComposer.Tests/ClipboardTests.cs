/*
 * Runs Composer with /iC and /OC: clipboard text must become invoice XML and be written back
 * unchanged, and a run without clipboard text must end with code 1 and an error line.
 */
using Xunit;
using System.Xml.Linq;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Text taken from the clipboard (/iC, /OC).
  /// </summary>
  public class ClipboardTests
  {
    [Fact]
    public void ClipboardTextBecomesInvoiceXml()
    {
      using (var composer = new Composer())
      {
        // The clipboard text comes from the file named by the CLIPBOARD_FILE environment entry.
        composer.Environment["CLIPBOARD_FILE"] = composer.Write("clipboard.txt", Composer.ExampleInvoice);
        Assert.Equal(0, composer.Run("/iC", "/OX", "out.xml", "/OC", "clip.txt"));
        Assert.Equal("Beispiel AG", JobTests.Value(XDocument.Load(composer.PathOf("out.xml")), "Name", 3));
        Assert.Equal(Composer.ExampleInvoice, composer.Read("clip.txt"));
      }
    }

    [Fact]
    public void EmptyClipboardFails()
    {
      using (var composer = new Composer())
      {
        Assert.Equal(1, composer.Run("/iC", "/OX", "out.xml"));
        Assert.Contains(";ERROR;Option /iC provided but the clipboard does not contain text", composer.Output);
      }
    }
  }
}
