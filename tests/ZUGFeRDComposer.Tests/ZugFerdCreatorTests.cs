/*
 * Tests the invoice creator directly, without starting the program. Create joins the default rules
 * with extra rules, splits them, extracts the text using the alias table and creates an
 * InvoiceDescriptor using the units table, returning success, invoice and error. The tests change
 * the example text one detail at a time and check number and date formats, allowances and charges,
 * total checks, units and required values.
 */
using System;
using System.IO;
using System.Linq;
using s2industries.ZUGFeRD;
using Xunit;

namespace ZUGFeRDComposer.Tests
{
  public class ZugFerdCreatorTests
  {
    private static string Defaults(string name) => Path.Combine(Composer.ExeFolder, "Defaults", name);

    /// <summary>
    /// Extracts the text with the default rules and the extra rules, and creates the invoice.
    /// </summary>
    private static (bool ok, InvoiceDescriptor invoice, string error) Create(string text, string extraRules = "")
    {
      var config = new ConfigurationSplitter();
      // The extra rules are appended after the defaults, so a test can add keys or constants;
      // splitting and extraction are asserted here, so only creation can fail in the returned
      // result.
      Assert.True(config.Split(File.ReadAllText(Defaults("DefaultExtractConfiguration.txt")) + "\n" + extraRules,
        ConfigurationSplitter.ValueType.ValuesMultilines, out var error), error);
      var extractor = new ContentExtractor(config.KeyValuesList, ConfigurationSplitter.SplitFile(Defaults("AliasTable.txt"), out _).KeyValues);
      Assert.True(extractor.Extract(text, out error), error);
      var creator = new ZugFerdCreator(extractor, ConfigurationSplitter.SplitFile(Defaults("DefaultUnits.txt"), out _).KeyValues);
      var ok = creator.CreateInvoice(out var invoice, out error);
      return (ok, invoice, error);
    }

    private static string Example(string replace, string by) => Composer.ExampleInvoice.Replace(replace, by);

    [Fact]
    public void NumberFormatIsDetectedFromTheFirstPrice()
    {
      // Every amount is rewritten with a dot as decimal point and a comma for thousands, and the
      // format is detected from the first price.
      var dots = Create(Example("95,00", "95.00").Replace("250,00", "250.00").Replace("1.260,00", "1,260.00").Replace("1.499,40", "1,499.40"));
      Assert.True(dots.ok, dots.error);
      Assert.Equal(1499.40m, dots.invoice.GrandTotalAmount);
      // A price without decimals can't show its format, so the number_format constant gives the
      // culture instead: 8 × 95 = 760.
      var culture = Create(Example("95,00", "95"), "number_format;0;=;de-DE");
      Assert.True(culture.ok, culture.error);
      Assert.Equal(760m, culture.invoice.TradeLineItems[0].LineTotalAmount);
      var noDecimals = Create(Example("95,00", "95"));
      Assert.False(noDecimals.ok);
      Assert.StartsWith("Composer: Error: Automatic decimal format detection: Excpecting a decimal character and two digits", noDecimals.error);
    }

    [Fact]
    public void DatesInGermanIsoAndUsFormat()
    {
      // A two-digit year, ISO and US forms all give the same invoice date.
      Assert.Equal(new DateTime(2026, 12, 14), Create(Example("14.12.2026", "14.12.26")).invoice.InvoiceDate);
      Assert.Equal(new DateTime(2026, 12, 14), Create(Example("14.12.2026", "2026-12-14")).invoice.InvoiceDate);
      var us = Create(Example("14.12.2026", "12/14/2026"));
      Assert.Equal(new DateTime(2026, 12, 14), us.invoice.InvoiceDate);
      Assert.Equal(new DateTime(2026, 12, 28), us.invoice.PaymentTerms.Single().DueDate);
      var bad = Create(Example("14.12.2026", "14.12"));
      Assert.False(bad.ok);
      Assert.Contains("cannot parse date: '14.12'", bad.error);
    }

    [Fact]
    public void LineAndDocumentAllowancesAndCharges()
    {
      // This extra rule reads the document discount as a percentage from the line after Discount
      // %:.
      const string percentRule = "allowance_percent;1;#;Discount %:;\\n";
      // Item 1 gets a discount of 76,00 with a reason, and the totals are replaced by a 10 %
      // document discount at 19 % VAT together with the totals it leads to.
      var text = Example("Item 1 VAT: 19 %\n", "Item 1 VAT: 19 %\nItem 1 discount: 76,00\nItem 1 discount reason: Loyalty\n")
        .Replace("Total net: 1.260,00\nTotal gross: 1.499,40\nAmount due: 1.499,40\n",
          "Discount %: 10\nDiscount reason: Volume\nDiscount VAT: 19\nTotal net: 1.065,60\nTotal gross: 1.268,06\n");
      var result = Create(text, percentRule);
      Assert.True(result.ok, result.error);
      var line = result.invoice.TradeLineItems[0];
      // 8 × 95 = 760 minus 76 gives a line total of 684, and the gross unit price stays 95.
      Assert.Equal((684m, 95m), (line.LineTotalAmount, line.GrossUnitPrice));
      var lineAllowance = line.AllowanceCharges.Single();
      Assert.False(lineAllowance.ChargeIndicator);
      // 76 of 760 gives the 10 %.
      Assert.Equal((760m, 76m, 10m, "Loyalty"), (lineAllowance.BasisAmount, lineAllowance.ActualAmount, lineAllowance.ChargePercentage, lineAllowance.Reason));
      var allowance = result.invoice.TradeAllowanceCharges.Single();
      // Lines of 684 + 500 = 1184; 10 % of that is 118.40, leaving 1065.60 net, with 19 % VAT of
      // 202.464 rounded to 202.46.
      Assert.Equal((1184m, 118.40m, "Volume", 19m), (allowance.BasisAmount, allowance.ActualAmount, allowance.Reason, allowance.Tax.Percent));
      Assert.Equal(118.40m, result.invoice.AllowanceTotalAmount);
      Assert.Equal(1065.60m, result.invoice.TaxBasisAmount);
      Assert.Equal(202.46m, result.invoice.TaxTotalAmount);

      // A negative amount in the combined allowance/charge field counts as a discount, with the
      // same line total of 684.
      var combined = Create(text.Replace("Item 1 discount: 76,00", "Item 1 correction: -76,00"), percentRule + "\nitem_allowance_charge_amount;1;#;Item # correction:;\\n");
      Assert.True(combined.ok, combined.error);
      Assert.Equal((684m, false), (combined.invoice.TradeLineItems[0].LineTotalAmount, combined.invoice.TradeLineItems[0].AllowanceCharges.Single().ChargeIndicator));
      var negative = Create(text.Replace("Item 1 discount: 76,00", "Item 1 discount: -76,00"), percentRule);
      Assert.Equal("Composer: 'item_allowance_amount' must be positive for item:1", negative.error);
      // With both reasons removed, the error names item 1.
      var noReason = Create(text.Replace("Discount reason: Volume\n", "").Replace("Item 1 discount reason: Loyalty\n", ""), percentRule);
      Assert.Equal("Composer: No reason for discount/charge for item:1", noReason.error);
      // An added Discount amount clashes with the percentage, since a total discount takes only
      // one of them.
      var both = Create(text + "Discount: 5,00\n", percentRule);
      Assert.Equal("Composer: 'allowance_amount' and 'allowance_percent' are both set for total discount/charge", both.error);
    }

    [Fact]
    public void TotalsAreCheckedAgainstTheComputedOnes()
    {
      // A gross total one cent off is still accepted, while two cents off fails.
      Assert.True(Create(Example("Total gross: 1.499,40", "Total gross: 1.499,41")).ok);
      var gross = Create(Example("Total gross: 1.499,40", "Total gross: 1.499,42"));
      Assert.Equal("Composer: Total sum with vat differs from calculated value:BT-112!  1499.42 != 1499.40", gross.error);
      var net = Create(Example("Total net: 1.260,00", "Total net: 1.250,00"));
      Assert.Equal("Composer: Total sum without vat differs from calculated value:BT-109!  1250.00 != 1260.00", net.error);
      // A prepaid amount lowers the amount due: 1499.40 − 499.40 = 1000.00.
      var paid = Create(Example("Amount due: 1.499,40", "Paid: 499,40\nAmount due: 1.000,00"));
      Assert.True(paid.ok, paid.error);
      Assert.Equal((499.40m, 1000.00m), (paid.invoice.TotalPrepaidAmount, paid.invoice.DuePayableAmount));
      var due = Create(Example("Amount due: 1.499,40", "Amount due: 1.000,00"));
      Assert.StartsWith("Composer: Total sum to pay differs from calculated value:BT-115!", due.error);
    }

    [Fact]
    public void UnitsAndRequiredValues()
    {
      Assert.Equal(QuantityCodes.KGM, Create(Example("Item 2 unit: Stk", "Item 2 unit: KG")).invoice.TradeLineItems[1].UnitCode);
      // A line without a unit gets Unknown instead of failing.
      Assert.Equal(QuantityCodes.Unknown, Create(Example("Item 2 unit: Stk\n", "")).invoice.TradeLineItems[1].UnitCode);
      var unknown = Create(Example("Item 2 unit: Stk", "Item 2 unit: Fass"));
      // The message shows the unit in lower case.
      Assert.Equal("Composer: Key:item_unit, Invoice Line:2 (BT-130): ! Unknown unit fass. Add to Units.csv", unknown.error);
      var noVat = Create(Example("Seller VAT ID: DE123456789\n", ""));
      Assert.Equal("Composer: Seller vat or fiscal number needed: BT-32 or 31", noVat.error);
      // A fiscal number in place of the VAT ID satisfies the rule and is registered with scheme
      // FC.
      var fiscal = Create(Example("Seller VAT ID: DE123456789\n", "Seller tax number: 12/345/67890\n"));
      Assert.Equal(TaxRegistrationSchemeID.FC, fiscal.invoice.GetSellerTaxRegistration().Single().SchemeID);
      // CheckUnits needs only the unit table, so no extractor is given; it fails because the
      // mapped value is not a known quantity code.
      Assert.False(new ZugFerdCreator(null, new System.Collections.Generic.Dictionary<string, string> { { "fass", "BARREL" } }).CheckUnits(out var error));
      Assert.StartsWith("Composer: Unknown enumeration in unit: fass -> BARREL!", error);
    }
  }
}
