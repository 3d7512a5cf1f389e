/*
 * Feeds configuration text through ConfigurationSplitter into a ContentExtractor and checks each
 * operator, item numbering, aliases, extraction errors, macro expansion and SetKey against sample
 * content.
 */
using System.Collections.Generic;
using Xunit;
using static ZUGFeRDComposer.ContentExtractor;

namespace ZUGFeRDComposer.Tests
{
  public class ContentExtractorTests
  {
    /// <summary>
    /// The alias keys are lowercase, yet the tests show that they still match 'Deutschland', and
    /// that item_tax_rate keeps '19' where invoice_note turns it into 'neunzehn'.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string> { { "deutschland", "DE" }, { "19", "neunzehn" } };

    /// <summary>
    /// Every configuration must split. Expected is what Extract must return, and its error is kept
    /// in the static LastError, which the next call overwrites.
    /// </summary>
    private static ContentExtractor Extract(string configuration, string content, bool expected = true)
    {
      var config = new ConfigurationSplitter();
      Assert.True(config.Split(configuration, ConfigurationSplitter.ValueType.ValuesMultilines, out var error), error);
      var extractor = new ContentExtractor(config.KeyValuesList, Aliases);
      Assert.Equal(expected, extractor.Extract(content, out error));
      LastError = error;
      return extractor;
    }

    private static string LastError;

    [Fact]
    public void Operators()
    {
      // '=' sets a fixed value. '#' takes the trimmed text between the start and end patterns, so
      // 'Nr:  R-1 ' gives 'R-1'. 'c' stops at the first of the end characters, so 'Acme, Inc.'
      // ends at the comma. A missing entry with 1 in its second field is no error.
      var extractor = Extract("invoice_currency;0;=;EUR\ninvoice_nr;0;#;Nr:;\\n\nbuyer_name;0;c;Buyer:;,\\n\ninvoice_note;1;#;Note:;\\n",
        "Nr:  R-1 \nBuyer: Acme, Inc.\n");
      Assert.Equal("EUR", extractor.GetKey(AllowedKeys.invoice_currency));
      Assert.Equal("R-1", extractor.GetKey(AllowedKeys.invoice_nr));
      Assert.Equal("Acme", extractor.GetKey(AllowedKeys.buyer_name));
      Assert.Null(extractor.GetKey(AllowedKeys.invoice_note));
    }

    [Fact]
    public void ItemNumbering()
    {
      // In a pattern, '##' stands for the item number with two digits ('Pos 01') and '#' for it
      // without padding. A key suffix names one item, and the suffix 0 gives the value that item 2
      // falls back to.
      var extractor = Extract("item_name;1;#;Pos ##:;\\n\nitem_quantity;1;#;Qty #:;\\n\nitem_netto_price;1;#;Price #:;\\n\nitem_name3;0;=;Extra\nitem_tax_rate0;0;=;7",
        "Pos 01: A\nQty 1: 2\nPrice 1: 1.00\nPos 02: B\nQty 2: 3\nPrice 2: 2.00\nQty 3: 1\n");
      Assert.Equal("A", extractor.GetKey(AllowedKeys.item_name, 1));
      Assert.Equal("B", extractor.GetKey(AllowedKeys.item_name, 2));
      Assert.Equal("Extra", extractor.GetKey(AllowedKeys.item_name, 3));
      Assert.Equal(2, extractor.NumberOfItems);
      Assert.Equal("7", extractor.GetKey(AllowedKeys.item_tax_rate, 2));
      Assert.Null(extractor.GetKey(AllowedKeys.item_quantity, 4));
    }

    [Fact]
    public void AliasesApplyWhereTheKeyAllowsThem()
    {
      var extractor = Extract("buyer_country;0;#;Country:;\\n\nitem_tax_rate1;0;#;VAT:;\\n\ninvoice_note;0;=;19", "Country: Deutschland\nVAT: 19\n");
      Assert.Equal("DE", extractor.GetKey(AllowedKeys.buyer_country));
      Assert.Equal("19", extractor.GetKey(AllowedKeys.item_tax_rate, 1));
      Assert.Equal("neunzehn", extractor.GetKey(AllowedKeys.invoice_note));
    }

    [Fact]
    public void ExtractionErrors()
    {
      // A second, different value for a 0 entry fails, but an empty second value ('Nr: ' then a
      // newline) is ignored.
      Extract("invoice_nr;0;#;Nr:;\\n", "Nr: 1\nNr: 2\n", false);
      Assert.Contains("The key/pos 'invoice_nr/0' with value '2' is already defined with the value '1'", LastError);
      Assert.Equal("1", Extract("invoice_nr;0;#;Nr:;\\n", "Nr: 1\nNr: \n").GetKey(AllowedKeys.invoice_nr));
      Extract("invoice_nr;0;#;Nr:;\\n", "Invoice\n", false);
      Assert.Equal("Start Pattern: Nr: for key: invoice_nr not found in content", LastError);
      Extract("invoice_note;1;#;Note:;\\n", "Note: no line end", false);
      Assert.StartsWith("Composer: End Pattern or character:", LastError);
      Extract("invoice_number;0;=;1", "", false);
      Assert.Equal("Composer: Invalid key 'invoice_number' in configuration", LastError);
      Extract("invoice_nr;0;?;1", "", false);
      Assert.StartsWith("Composer: Unknown operator '?", LastError);
      Extract("invoice_nr;0;#;Nr:", "", false);
      Assert.Equal("Composer: Expect exactly 5 parameters for operator '#'; Entry:'invoice_nr'", LastError);
    }

    [Fact]
    public void MacrosAndSetKey()
    {
      var extractor = Extract("invoice_nr;0;=;R/1", "");
      var macros = new Dictionary<string, string> { { "I", "input" }, { "invoice_nr", "override" } };
      // A name that matches a macros entry exactly takes that entry (I, invoice_nr). INVOICE_NR
      // matches none and takes the extracted value, with '/' turned into '_'. An allowed key
      // without a value gives empty text, while an unknown name and an unclosed brace stay as
      // written.
      Assert.Equal("R_1-input-{unknown}-", extractor.ExpandMacros("{INVOICE_NR}-{I}-{unknown}-{buyer_name}", macros));
      Assert.Equal("override{open", extractor.ExpandMacros("{invoice_nr}{open", macros));
      // SetKey keeps the value that invoice_nr already has and marks any value it adds with
      // '(added)'.
      extractor.SetKey(AllowedKeys.invoice_nr, "2");
      extractor.SetKey(AllowedKeys.total_to_pay, "3");
      Assert.Equal("R/1", extractor.GetKey(AllowedKeys.invoice_nr));
      Assert.Equal("(added)3", extractor.GetKey(AllowedKeys.total_to_pay));
    }
  }
}
