/*
 * Runs the program with the format, version and profile options and reads the written XML back.
 * The UBL test checks the same values and totals as the default output under UBL element names,
 * the Version20 test checks the guideline of the Comfort profile, and the failing runs check the
 * messages for rejected combinations and for an unknown profile name.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// Version, profile and format (/ZV, /ZP, /ZF).
  /// </summary>
  public class FormatTests
  {
    [Fact]
    public void UblHoldsTheValuesAndTotals()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OX", "ubl.xml", "/ZF", "UBL"));
        var xml = XDocument.Load(composer.PathOf("ubl.xml"));
        Assert.Equal("{urn:oasis:names:specification:ubl:schema:xsd:Invoice-2}Invoice", xml.Root.Name.ToString());
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", JobTests.Value(xml, "CustomizationID"));
        Assert.Equal("RE-2026-0042", JobTests.Value(xml, "ID"));
        Assert.Equal("2026-12-14", JobTests.Value(xml, "IssueDate"));
        Assert.Equal("2026-12-28", JobTests.Value(xml, "DueDate"));
        // Index 0 is the first RegistrationName in document order, the seller, and the second
        // CompanyID is the buyer VAT ID found in the example text.
        Assert.Equal("Muster Software GmbH", JobTests.Value(xml, "RegistrationName", 0));
        Assert.Equal("DE987654321", JobTests.Value(xml, "CompanyID", 1));
        // Lines of 760.00 and 500.00 give 1260.00 net; 19 % of that is 239.40, so 1499.40 is
        // payable.
        Assert.Equal("239.40", JobTests.Value(xml, "TaxAmount"));
        Assert.Equal("1260.00", JobTests.Value(xml, "TaxExclusiveAmount"));
        Assert.Equal("1499.40", JobTests.Value(xml, "PayableAmount"));
        // The second InvoiceLine is copied into a document of its own so that Value searches that
        // line only.
        var line = new XDocument(xml.Root.Elements().Where(e => e.Name.LocalName == "InvoiceLine").ElementAt(1));
        Assert.Equal("Software licence", JobTests.Value(line, "Name"));
        Assert.Equal("500.00", JobTests.Value(line, "LineExtensionAmount"));
        // The example's unit Stk is mapped through the units table to H87.
        Assert.Equal("H87", line.Descendants().First(e => e.Name.LocalName == "InvoicedQuantity").Attribute("unitCode").Value);
      }
    }

    [Fact]
    public void Version20ComfortWritesItsGuideline()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OX", "v20.xml", "/ZV", "Version20", "/ZP", "Comfort"));
        var xml = XDocument.Load(composer.PathOf("v20.xml"));
        Assert.Equal("urn:cen.eu:en16931:2017", JobTests.Value(xml, "GuidelineSpecifiedDocumentContextParameter"));
        Assert.Equal("1499.40", JobTests.Value(xml, "GrandTotalAmount"));
      }
    }

    [Fact]
    public void CombinationsThatDontExistFail()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/OX", "out.xml", "/ZF", "UBL", "/ZV", "Version20", "/ZP", "Comfort"));
        Assert.Contains(";ERROR;Invoice save: XML file creation faulty: System.NotSupportedException: UBL is written for Version23 only", composer.Output);
        // Without /ZP the profile stays XRechnung, and Version20 has no such profile, so naming
        // only the version fails.
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/OX", "out.xml", "/ZV", "Version20"));
        Assert.Contains("Profile XRechnung does not exist for Version20", composer.Output);
      }
    }

    [Fact]
    public void UnknownProfileNameListsTheAllowedOnes()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        // An unknown profile name fails the run, and the message lists every accepted name in this
        // order.
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/OX", "out.xml", "/ZP", "Minimum"));
        Assert.Contains(";ERROR;Invalid profile 'Minimum'. Allowed: Basic,Comfort,Extended,XRechnung1,XRechnung", composer.Output);
      }
    }
  }
}
