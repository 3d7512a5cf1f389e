/*
 * Embeds the invoice XML into a PDF and reads the result back with PdfSharp. The successful test
 * checks the page count, the embedded file entry in the catalog's name tree, its relationship and
 * bytes, and the XMP metadata; the failing test gives a non-PDF input.
 */
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Embedding the invoice XML into a PDF (/IP, /OP).
  /// </summary>
  public class PdfTests
  {
    [Fact]
    public void XmlIsEmbeddedIntoACopyOfThePdf()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        // A blank one-page PDF is enough as input, since only the embedding is tested.
        var source = new PdfDocument();
        source.AddPage();
        source.Save(composer.PathOf("in.pdf"));

        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/IP", "in.pdf", "/OP", "out.pdf", "/OX", "out.xml"));
        var pdf = PdfReader.Open(composer.PathOf("out.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal(1, pdf.PageCount);
        // The name tree holds pairs of a file name and a reference to its file specification,
        // hence indexes 0 and 1.
        var names = pdf.Internals.Catalog.Elements.GetDictionary("/Names").Elements.GetDictionary("/EmbeddedFiles").Elements.GetArray("/Names");
        Assert.Equal("xrechnung.xml", names.Elements.GetString(0));
        var fileSpec = (PdfDictionary)((PdfReference)names.Elements[1]).Value;
        Assert.Equal("/Alternative", fileSpec.Elements.GetName("/AFRelationship"));
        var embedded = (PdfDictionary)((PdfReference)fileSpec.Elements.GetDictionary("/EF").Elements["/F"]).Value;
        // The embedded stream must hold exactly the bytes that /OX wrote, so both outputs come
        // from the same XML.
        Assert.Equal(File.ReadAllBytes(composer.PathOf("out.xml")), embedded.Stream.UnfilteredValue);
        var metadata = (PdfDictionary)((PdfReference)pdf.Internals.Catalog.Elements["/Metadata"]).Value;
        Assert.Contains("<fx:ConformanceLevel>EN 16931</fx:ConformanceLevel>", metadata.Stream.ToString());
      }
    }

    [Fact]
    public void EmbeddingNeedsAPdfFile()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        composer.Write("in.txt", "no PDF");
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/IP", "in.txt", "/OP", "out.pdf"));
        Assert.Contains("Embedding only possible in PDF files! Here: in.txt", composer.Output);
        // The run fails before any output PDF is written.
        Assert.False(File.Exists(composer.PathOf("out.pdf")));
      }
    }
  }
}
