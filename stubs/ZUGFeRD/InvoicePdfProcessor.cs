// Replaces the PDF part of ZUGFeRD-csharp (ZUGFeRD.PDF-csharp), which no registry here serves:
// embeds the invoice XML into a PDF as its invoice file, with the XMP metadata that names it. The
// PDF work is handed to PDFsharp.
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace s2industries.ZUGFeRD.PDF
{
    /// <summary>
    /// SaveToPdfAsync runs on a pool thread. It serializes the descriptor to XML in memory and
    /// opens the source PDF with PDFsharp in modify mode. It then embeds the XML as a file spec
    /// that is listed both in the catalog's /AF array and in its EmbeddedFiles name tree, and saves
    /// the document. AppendMetadata then adds an incremental update: its new object number is read
    /// from the saved trailer's /Size, and it holds the XMP packet from CreateMetadata plus a
    /// catalog that points to it. The embedded file name depends on profile and version, and the
    /// same name goes into the XMP.
    /// </summary>
    public static class InvoicePdfProcessor
    {
        /// <summary>
        /// Opens sourcePdfPath (with password, if one is given), attaches the invoice XML, written
        /// as Save writes it, and saves the result to targetPath.
        /// </summary>
        public static Task SaveToPdfAsync(string targetPath, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format,
            string sourcePdfPath, InvoiceDescriptor descriptor, string password)
        {
            return Task.Run(() =>
            {
                byte[] xml;
                using (var stream = new MemoryStream())
                {
                    descriptor.Save(stream, version, profile, format);
                    xml = stream.ToArray();
                }
                PdfDocument document;
                using (var source = new MemoryStream(File.ReadAllBytes(sourcePdfPath)))
                {
                    document = password == null
                        ? PdfReader.Open(source, PdfDocumentOpenMode.Modify)
                        : PdfReader.Open(source, password, PdfDocumentOpenMode.Modify);
                }
                var fileName = profile == Profile.XRechnung || profile == Profile.XRechnung1 ? "xrechnung.xml"
                    : version == ZUGFeRDVersion.Version20 ? "zugferd-invoice.xml" : "factur-x.xml";
                var fileSpec = AttachFile(document, fileName, xml);
                var catalog = document.Internals.Catalog;
                catalog.Elements["/AF"] = new PdfArray(document, fileSpec.Reference);
                using (var target = new MemoryStream())
                {
                    document.Save(target, false);
                    AppendMetadata(document, target, CreateMetadata(version, profile, fileName));
                    File.WriteAllBytes(targetPath, target.ToArray());
                }
            });
        }

        /// <summary>
        /// PDFsharp writes metadata of its own when it saves, so the invoice's metadata stream and
        /// the catalog that points to it are appended as an incremental update.
        /// </summary>
        private static void AppendMetadata(PdfDocument document, MemoryStream target, byte[] xmp)
        {
            var pdf = Encoding.ASCII.GetString(target.ToArray());
            var startXref = pdf.Substring(pdf.LastIndexOf("startxref", StringComparison.Ordinal) + 9).Trim().Split('\n')[0].Trim();
            var catalog = document.Internals.Catalog;
            var catalogNumber = catalog.Reference.ObjectNumber;
            var metadataNumber = int.Parse(pdf.Substring(pdf.LastIndexOf("/Size", StringComparison.Ordinal) + 5).TrimStart().Split('/', '>', ' ', '\n')[0]);
            catalog.Elements["/Metadata"] = new PdfLiteral($"{metadataNumber} 0 R");

            target.Position = target.Length;
            var metadataOffset = target.Position;
            Write(target, $"{metadataNumber} 0 obj\n<</Type/Metadata/Subtype/XML/Length {xmp.Length}>>\nstream\n");
            target.Write(xmp, 0, xmp.Length);
            Write(target, "\nendstream\nendobj\n");
            var catalogOffset = target.Position;
            document.Internals.WriteObject(target, catalog);
            var xrefOffset = target.Position;
            Write(target, $"xref\n0 1\n0000000000 65535 f \n{catalogNumber} 1\n{catalogOffset:D10} 00000 n \n{metadataNumber} 1\n{metadataOffset:D10} 00000 n \n");
            Write(target, $"trailer\n<</Size {metadataNumber + 1}/Root {catalogNumber} 0 R/Info {document.Info.Reference.ObjectNumber} 0 R/Prev {startXref}>>\nstartxref\n{xrefOffset}\n%%EOF\n");
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static PdfDictionary AttachFile(PdfDocument document, string fileName, byte[] data)
        {
            var embeddedFile = new PdfDictionary(document);
            embeddedFile.Elements.SetName("/Type", "/EmbeddedFile");
            embeddedFile.Elements.SetName("/Subtype", "/text/xml");
            var parameters = new PdfDictionary(document);
            parameters.Elements.SetInteger("/Size", data.Length);
            parameters.Elements.SetDateTime("/ModDate", DateTime.Now);
            embeddedFile.Elements["/Params"] = parameters;
            embeddedFile.CreateStream(data);
            document.Internals.AddObject(embeddedFile);

            var fileSpec = new PdfDictionary(document);
            fileSpec.Elements.SetName("/Type", "/Filespec");
            fileSpec.Elements["/F"] = new PdfString(fileName);
            fileSpec.Elements["/UF"] = new PdfString(fileName, PdfStringEncoding.Unicode);
            fileSpec.Elements["/Desc"] = new PdfString("Invoice");
            fileSpec.Elements.SetName("/AFRelationship", "/Alternative");
            var ef = new PdfDictionary(document);
            ef.Elements["/F"] = embeddedFile.Reference;
            ef.Elements["/UF"] = embeddedFile.Reference;
            fileSpec.Elements["/EF"] = ef;
            document.Internals.AddObject(fileSpec);

            var catalog = document.Internals.Catalog;
            var names = catalog.Elements.GetDictionary("/Names");
            if (names == null)
            {
                names = new PdfDictionary(document);
                catalog.Elements["/Names"] = names;
            }
            var embeddedFiles = new PdfDictionary(document);
            embeddedFiles.Elements["/Names"] = new PdfArray(document, new PdfString(fileName), fileSpec.Reference);
            names.Elements["/EmbeddedFiles"] = embeddedFiles;
            return fileSpec;
        }

        private static byte[] CreateMetadata(ZUGFeRDVersion version, Profile profile, string fileName)
        {
            var ns = version == ZUGFeRDVersion.Version20
                ? "urn:zugferd:pdfa:CrossIndustryDocument:invoice:2p0#"
                : "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";
            var conformance = profile == Profile.Basic ? "BASIC" : profile == Profile.Extended ? "EXTENDED" : "EN 16931";
            var xmp = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n"
                + "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n"
                + " <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n"
                + "  <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n"
                + "   <pdfaid:part>3</pdfaid:part>\n   <pdfaid:conformance>B</pdfaid:conformance>\n"
                + "  </rdf:Description>\n"
                + $"  <rdf:Description rdf:about=\"\" xmlns:fx=\"{ns}\">\n"
                + "   <fx:DocumentType>INVOICE</fx:DocumentType>\n"
                + $"   <fx:DocumentFileName>{fileName}</fx:DocumentFileName>\n"
                + "   <fx:Version>1.0</fx:Version>\n"
                + $"   <fx:ConformanceLevel>{conformance}</fx:ConformanceLevel>\n"
                + "  </rdf:Description>\n"
                + " </rdf:RDF>\n"
                + "</x:xmpmeta>\n"
                + "<?xpacket end=\"w\"?>";
            return new UTF8Encoding(false).GetBytes(xmp);
        }
    }
}
