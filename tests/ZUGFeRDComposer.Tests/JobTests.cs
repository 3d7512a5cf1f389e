/*
 * Starts the program the way a user does, through Composer.Run, and checks exit codes, console
 * output and written files: help and the lists, the conversion of the example text into CII XML
 * with computed totals, the debug log, other configuration, encoding and constants, the job log,
 * the extraction dump, macros in output names and a missing required value. Each test owns its
 * Composer and disposes it when it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  /// <summary>
  /// The jobs of the program as a user starts them: help, lists, text to XML and its outputs.
  /// </summary>
  public class JobTests
  {
    /// <summary>
    /// Matches on local name only, so namespace prefixes don't matter, and counts matches in
    /// document order; an index past the last match throws, which fails the test.
    /// </summary>
    internal static string Value(XDocument xml, string localName, int index = 0) =>
      xml.Descendants().Where(e => e.Name.LocalName == localName).Select(e => e.Value).ElementAt(index);

    [Fact]
    public void HelpPrintsUsageAndFails()
    {
      using (var composer = new Composer())
      {
        // Help exits with 1 and still prints an error line after the usage text.
        Assert.Equal(1, composer.Run("/?"));
        Assert.Contains("ZUGFeRDComposer [options]", composer.Output);
        Assert.Contains(" /IT : filename of a text file", composer.Output);
        Assert.Contains(";ERROR;", composer.Output);
      }
    }

    [Fact]
    public void AllowedValuesListUnitsOfTheUnitsFile()
    {
      using (var composer = new Composer())
      {
        Assert.Equal(1, composer.Run("/?V"));
        // The list shows unit aliases with their codes, keys with their business terms, the
        // profiles and country codes with their numbers.
        Assert.Contains("- Stk        -> H87", composer.Output);
        Assert.Contains("- invoice_nr:BT-1", composer.Output);
        Assert.Contains("- XRechnung", composer.Output);
        Assert.Contains("- DE: 276", composer.Output);
      }
    }

    [Fact]
    public void EncodingsAreListed()
    {
      using (var composer = new Composer())
      {
        Assert.Equal(1, composer.Run("/?E"));
        Assert.Contains("CodePage;Name;Display Name", composer.Output);
        Assert.Contains("65001;utf-8;", composer.Output);
      }
    }

    [Fact]
    public void TextFileBecomesInvoiceXmlWithComputedTotals()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OX", "out.xml"));
        var xml = XDocument.Load(composer.PathOf("out.xml"));
        Assert.Equal("CrossIndustryInvoice", xml.Root.Name.LocalName);
        Assert.Equal("urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", Value(xml, "GuidelineSpecifiedDocumentContextParameter"));
        // The value of ExchangedDocument joins the text of all its children, so its first 12
        // characters are the invoice number.
        Assert.Equal("RE-2026-0042", Value(xml, "ExchangedDocument").Substring(0, 12));
        Assert.Equal("20261214", Value(xml, "IssueDateTime"));
        Assert.Equal("Consulting", Value(xml, "Name", 0));
        Assert.Equal("Software licence", Value(xml, "Name", 1));
        var quantities = xml.Descendants().Where(e => e.Name.LocalName == "BilledQuantity").ToList();
        // Quantities stay in line order with their mapped units: 8 hours of consulting, then 2
        // pieces.
        Assert.Equal(new[] { "HUR:8", "H87:2" }, quantities.Select(q => q.Attribute("unitCode").Value + ":" + q.Value));
        Assert.Equal("760.00", Value(xml, "LineTotalAmount", 0));
        Assert.Equal("500.00", Value(xml, "LineTotalAmount", 1));
        // Only direct children of BuyerTradeParty are searched, so a nested Name such as a
        // contact's cannot match.
        Assert.Equal("Beispiel AG", xml.Descendants().First(e => e.Name.LocalName == "BuyerTradeParty").Elements().First(e => e.Name.LocalName == "Name").Value);
        Assert.Equal("DE", Value(xml, "CountryID", 1));
        // 19 % of 1260.00 net is 239.40, giving 1499.40, and that is also due because nothing was
        // prepaid.
        Assert.Equal("239.40", Value(xml, "CalculatedAmount"));
        Assert.Equal("1260.00", Value(xml, "TaxBasisTotalAmount"));
        Assert.Equal("239.40", Value(xml, "TaxTotalAmount"));
        Assert.Equal("1499.40", Value(xml, "GrandTotalAmount"));
        Assert.Equal("1499.40", Value(xml, "DuePayableAmount"));
        Assert.Contains(";OK;Successful;", composer.Output);
      }
    }

    [Fact]
    public void DebugLogIsWrittenBelowAllUsersProfile()
    {
      using (var composer = new Composer())
      {
        // The input file is missing, yet the run still writes its start and its error into the
        // debug log below Composer.Folder.
        composer.Run("/IT", "missing.txt");
        var log = File.ReadAllText(Path.Combine(composer.Folder, "ZUGFeRDComposer", "ZUGFeRDComposer.log"));
        Assert.Contains("Start Application with parameters", log);
        Assert.Contains("missing.txt could not be found", log);
      }
    }

    [Fact]
    public void OtherConfigurationReadsOtherLayout()
    {
      using (var composer = new Composer())
      {
        var defaults = File.ReadAllText(Path.Combine(Composer.ExeFolder, "Defaults", "DefaultExtractConfiguration.txt"));
        // The invoice number rule in the defaults is swapped for one that starts at a different
        // word, and the example text is changed to use that word.
        composer.Write("german.txt", defaults.Replace("invoice_nr;0;#;Invoice number:;\\n", "invoice_nr;0;c;Rechnungsnummer;\\n"));
        composer.Write("invoice.txt", Composer.ExampleInvoice.Replace("Invoice number: ", "Rechnungsnummer R-77"));
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/CF", "german.txt", "/OX", "out.xml"));
        // The whole rest of the line after the start word is taken, so the inserted prefix stays
        // in front of the original number.
        Assert.Equal("R-77RE-2026-0042", Value(XDocument.Load(composer.PathOf("out.xml")), "ID", 2));
      }
    }

    [Fact]
    public void EncodingOptionReadsNonUtf8Text()
    {
      using (var composer = new Composer())
      {
        // The text is written in code page 1252, and /CE makes the program read it the same way,
        // so the umlaut survives.
        composer.Write("invoice.txt", Composer.ExampleInvoice, Encoding.GetEncoding(1252));
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/CE", "1252", "/OX", "out.xml"));
        Assert.Equal("München", Value(XDocument.Load(composer.PathOf("out.xml")), "CityName", 1));
      }
    }

    [Fact]
    public void NoTextFileTakesConstantsOfTheConfiguration()
    {
      using (var composer = new Composer())
      {
        composer.Write("constants.txt", string.Join("\n",
          "invoice_nr;0;=;K-1", "invoice_date;0;=;2026-12-01", "invoice_payment_due_date;0;=;12/31/2026", "invoice_currency;0;=;Euro", "payment_means_type_code;0;=;30",
          "seller_name;0;=;Const GmbH", "seller_city;0;=;Köln", "seller_country;0;=;DE", "seller_vat;0;=;DE111",
          "seller_phone;0;=;0221 1", "seller_email;0;=;s@const.example", "buyer_name;0;=;Buyer KG", "buyer_country;0;=;AT",
          "buyer_vat;0;=;ATU1", "buyer_email;0;=;b@buyer.example", "item_name1;0;=;Flat rate", "item_quantity1;0;=;1",
          "item_netto_price1;0;=;100.00", "item_tax_rate1;0;=;20"));
        // /iE runs without a text file, so every value comes from a constant in the configuration.
        Assert.Equal(0, composer.Run("/iE", "/CF", "constants.txt", "/OX", "const.xml"));
        var xml = XDocument.Load(composer.PathOf("const.xml"));
        Assert.Equal("K-1", Value(xml, "ID", 2));
        Assert.Equal("20261201", Value(xml, "IssueDateTime"));
        // The currency is given by name and is written as its code.
        Assert.Equal("EUR", Value(xml, "InvoiceCurrencyCode"));
        Assert.Equal("Flat rate", Value(xml, "Name"));
        // One item at 100.00 with 20 % VAT gives 120.00.
        Assert.Equal("120.00", Value(xml, "GrandTotalAmount"));
      }
    }

    [Fact]
    public void JobLogGetsHeaderOnceAndALinePerRun()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        // A wrong gross total makes the second run fail while both runs still log.
        composer.Write("bad.txt", Composer.ExampleInvoice.Replace("Total gross: 1.499,40", "Total gross: 1.500,00"));
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OJ", "log/jobs.csv"));
        Assert.Equal(1, composer.Run("/IT", "bad.txt", "/OJ", "log/jobs.csv"));
        var lines = File.ReadAllLines(composer.PathOf("log/jobs.csv"));
        // One header written when the file is created, then one line per run, whether it succeeds
        // or fails.
        Assert.Equal(3, lines.Length);
        // The file starts with a byte order mark, which is stripped before the header is compared.
        Assert.Equal("Date;Result;Message;Invoice Nr; Invoice Date;Buyer name;Invoice sum; Invoice to pay", lines[0].TrimStart('\uFEFF'));
        Assert.EndsWith(";OK;Successful;RE-2026-0042;14.12.2026;Beispiel AG;1.499,40;1.499,40", lines[1]);
        Assert.Contains(";ERROR;Creator faulty: Composer: Total sum with vat differs from calculated value:BT-112!", lines[2]);
        // The failed line carries the total from the text next to the computed one.
        Assert.EndsWith(";RE-2026-0042;14.12.2026;Beispiel AG;1.500,00;1.499,40", lines[2]);
        // With /OJ the OK result does not appear on the console.
        Assert.DoesNotContain(";OK;", composer.Output);
      }
    }

    [Fact]
    public void ExtractionDumpListsEveryValue()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OE", "extract.txt"));
        var dump = composer.Read("extract.txt");
        Assert.Contains("invoice_nr:(0)='RE-2026-0042'", dump);
        Assert.Contains("seller_country:(0)='DE'", dump);
        // Item values carry their item number in brackets, and the dump keeps the text as read, so
        // the unit is still h and not its code.
        Assert.Contains("item_name:(2)='Software licence'", dump);
        Assert.Contains("item_unit:(1)='h'", dump);
      }
    }

    [Fact]
    public void OutputNamesExpandMacros()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice);
        // {I} becomes the input file name without its extension, {invoice_nr} an extracted value
        // and {y} the current year, and the missing out folder is created.
        Assert.Equal(0, composer.Run("/IT", "invoice.txt", "/OX", "out/{I}_{invoice_nr}_{y}.xml"));
        Assert.True(File.Exists(composer.PathOf($"out/invoice_RE-2026-0042_{DateTime.Now.Year}.xml")));
      }
    }

    [Fact]
    public void MissingRequiredValueFailsNamingIt()
    {
      using (var composer = new Composer())
      {
        composer.Write("invoice.txt", Composer.ExampleInvoice.Replace("Buyer VAT ID: DE987654321\n", ""));
        Assert.Equal(1, composer.Run("/IT", "invoice.txt", "/OX", "out.xml"));
        // The error names both the start pattern and the key that were not found.
        Assert.Contains(";ERROR;Extractor faulty: Start Pattern: Buyer VAT ID: for key: buyer_vat not found in content", composer.Output);
        // Extraction fails before creation, so no XML file is written.
        Assert.False(File.Exists(composer.PathOf("out.xml")));
      }
    }
  }
}
